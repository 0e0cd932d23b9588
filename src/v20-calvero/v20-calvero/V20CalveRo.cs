/*
 * Exposes static entry points whose parameters carry interop marshalling attributes: UTF-16
 * strings, caller-owned double arrays, and a StringBuilder that serves as an error buffer. Order
 * book and position book requests go through RESTClient, and a successful response is stored in
 * Cache, which returns an integer reference number. The size, data, metadata and free calls take
 * that number and look the book up again. Every entry point runs its body inside IntWrapper or
 * VoidWrapper, which turn exceptions into error text and clear the buffer when nothing wrote to
 * it. Sizing the data arrays from the Sz result lets BookData copy every bucket.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;

namespace v20_calvero {
    public class V20CalveRo {

        /// <summary>
        /// Taken only around TimeUtil.Init, so concurrent InitTimeZoneInfo calls made through this
        /// class run one at a time.
        /// </summary>
        private static object lockObj = new object();

        /// <summary>
        /// Drops the cached order book for refnum; any exception thrown ends up as text in err.
        /// </summary>
        public static void OrderBook_Free(int refnum, [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            VoidWrapper(() => Cache.freeOrderBook(refnum), err);
        }

        public static void PositionBook_Free(int refnum, [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            VoidWrapper(() => Cache.freePositionBook(refnum), err);
        }

        /// <summary>
        /// Picks how credentials are built: when open, magic and exp are all zero, only the server
        /// is passed; otherwise the three numbers are packed into a token string.
        /// </summary>
        public static void InitCreds([MarshalAs(UnmanagedType.LPWStr)] string server,
                                     double open, int magic, int exp,
                                     [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            VoidWrapper(() => {
                RESTClient.WriteLog("InitCreds");
                if (open == 0.0 && magic == 0 && exp == 0) {
                    var token = RESTClient.InitializeCredentials(server);
                    RESTClient.WriteLog("InitCreds: Token parsed as: open == 0.0 && magic == 0 && exp == 0 && token set == " + (token != null));
                } else {
                    RESTClient.WriteLog("InitCreds: Token parsed as: open, magic and exp");
                    // Packs the token as 16 bytes: the double fills bytes 0-7, magic fills 8-11
                    // and exp fills 12-15, each in the machine's byte order as BitConverter
                    // produces it.
                    byte[] barr = new byte[16];
                    BitConverter.GetBytes(open).CopyTo(barr, 0);
                    BitConverter.GetBytes(magic).CopyTo(barr, 8);
                    BitConverter.GetBytes(exp).CopyTo(barr, 12);
                    // BitConverter.ToString gives dash-separated uppercase pairs; removing the
                    // dashes and lowering the case yields 32 lowercase hex characters, e.g. bytes
                    // 0A 1B become "0a1b".
                    var tokenHex = BitConverter.ToString(barr).Replace("-", "").ToLower();
                    var tokenDecrypted = RESTClient.InitializeCredentials(server, tokenHex);
                    // Logs the returned length with whatever err holds at this point, which is
                    // still the caller's text unless something wrote to it.
                    RESTClient.WriteLog("InitCreds: Token parsed (" + tokenDecrypted.Length + ") error: " + err);
                }
            }, err);
        }

        /// <summary>
        /// Sets up time conversion from the server's GMT offset; the shared lock keeps this Init
        /// call from overlapping another one made here.
        /// </summary>
        public static void InitTimeZoneInfo(int gmtServerOffset, [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            VoidWrapper(() => {
                lock (lockObj) {
                    TimeUtil.Init(gmtServerOffset);
                }
            }, err);
        }

        /// <summary>
        /// Returns the cache reference number for the fetched order book, or -1 when the request
        /// yields null or throws; err is handed to the request so it can write its own error text.
        /// </summary>
        public static int OrderBook([MarshalAs(UnmanagedType.LPWStr)] string instrument, int mt4Time, [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            return IntWrapper(() => {
                var orderBookWrapper = RESTClient.orderBookRequest(instrument, mt4Time, err);
                return (orderBookWrapper != null) ? Cache.addOrderBook(orderBookWrapper.orderBook) : -1;
            }, err, -1);
        }

        public static int PositionBook([MarshalAs(UnmanagedType.LPWStr)] string instrument, int mt4Time, [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            return IntWrapper(() => {
                var positionBookWrapper = RESTClient.positionBookRequest(instrument, mt4Time, err);
                return (positionBookWrapper != null) ? Cache.addPositionBook(positionBookWrapper.positionBook) : -1;
            }, err, -1);
        }

        /// <summary>
        /// Shared by both Sz entry points: a null book means the refnum was not found, so it writes
        /// a message and returns -1; otherwise it returns the bucket count that BookData arrays
        /// should be sized to.
        /// </summary>
        private static int BookSz(int refnum, Book book, StringBuilder err) {
            if (book == null) {
                StringUtil.writeString("Invalid refnum passed in " + refnum, err);
                return -1;
            } else {
                return book.buckets.Length;
            }
        }

        public static int OrderBook_Sz(int refnum, [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            return IntWrapper(() => {
                return BookSz(refnum, Cache.getOrderBook(refnum), err);
            }, err, -1);
        }

        public static int PositionBook_Sz(int refnum, [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            return IntWrapper(() => {
                return BookSz(refnum, Cache.getPositionBook(refnum), err);
            }, err, -1);
        }

        /// <summary>
        /// Fills the three arrays in parallel, with index i holding bucket i's short percent, long
        /// percent and price. Copying stops at arrSz, so a larger book is truncated, and slots
        /// beyond a smaller book stay as the caller left them.
        /// </summary>
        private static void BookData(int refnum, Book book, double[] shortCounts, double[] longCounts, double[] prices, int arrSz, StringBuilder err) {
            if (book == null) {
                StringUtil.writeString("Invalid refnum passed in " + refnum, err);
            } else {
                int i = 0;
                foreach (var bucket in book.buckets) {
                    if (i >= arrSz) {
                        break;
                    }
                    // Converting with the invariant culture means text values are read with a '.'
                    // decimal point whatever the machine's locale.
                    shortCounts[i] = Convert.ToDouble(bucket.shortCountPercent, System.Globalization.CultureInfo.InvariantCulture);
                    longCounts[i] = Convert.ToDouble(bucket.longCountPercent, System.Globalization.CultureInfo.InvariantCulture);
                    prices[i] = Convert.ToDouble(bucket.price, System.Globalization.CultureInfo.InvariantCulture);
                    i++;
                }
            }
        }

        /// <summary>
        /// SizeParamIndex 4 points at arrSz, so each array is marshalled with arrSz elements in
        /// both directions.
        /// </summary>
        public static void OrderBook_BookData(int refnum,
                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4), In, Out]double[] shortCounts, 
                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4), In, Out]double[] longCounts, 
                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4), In, Out]double[] prices,
                                      int arrSz,
                                      [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            VoidWrapper(() => BookData(refnum, Cache.getOrderBook(refnum), shortCounts, longCounts, prices, arrSz, err), err);
        }

        public static void PositionBook_BookData(int refnum,
                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4), In, Out]double[] shortCounts,
                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4), In, Out]double[] longCounts,
                                      [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4), In, Out]double[] prices,
                                      int arrSz,
                                      [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            VoidWrapper(() => BookData(refnum, Cache.getPositionBook(refnum), shortCounts, longCounts, prices, arrSz, err), err);
        }

        /// <summary>
        /// Requires arrSz to be exactly 1, since bucketWidth and price each return a single value;
        /// time and instrument text is written into the caller's StringBuilders.
        /// </summary>
        private static void MetaData(int refnum, Book book, double[] bucketWidth, double[] price,
                                     int arrSz, 
                                     StringBuilder time, StringBuilder instrument, StringBuilder err) {
            if (book == null || arrSz != 1) {
                StringUtil.writeString("Invalid refnum or arrSz passed in: " + refnum + ", " + arrSz, err);
            } else {
                bucketWidth[0] = Convert.ToDouble(book.bucketWidth, System.Globalization.CultureInfo.InvariantCulture);
                price[0] = Convert.ToDouble(book.price, System.Globalization.CultureInfo.InvariantCulture);
                StringUtil.writeString(book.time, time);
                StringUtil.writeString(book.instrument, instrument);
            }
        }

        /// <summary>
        /// SizeParamIndex 3 ties both single-element arrays to arrSz.
        /// </summary>
        public static void OrderBook_MetaData(int refnum,
                              [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R8, SizeParamIndex = 3), In, Out]double[] bucketWidth,
                              [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R8, SizeParamIndex = 3), In, Out]double[] price,
                              int arrSz,
                              [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder time,
                              [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder instrument,
                              [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            VoidWrapper(() => MetaData(refnum, Cache.getOrderBook(refnum), bucketWidth, price, arrSz, time, instrument, err), err);
        }

        public static void PositionBook_MetaData(int refnum,
                              [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R8, SizeParamIndex = 3), In, Out]double[] bucketWidth,
                              [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.R8, SizeParamIndex = 3), In, Out]double[] price,
                              int arrSz,
                              [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder time,
                              [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder instrument,
                              [MarshalAs(UnmanagedType.LPWStr), In, Out]StringBuilder err) {
            VoidWrapper(() => MetaData(refnum, Cache.getPositionBook(refnum), bucketWidth, price, arrSz, time, instrument, err), err);
        }

        /// <summary>
        /// Snapshots err before running func so that afterwards it can tell whether anything wrote
        /// to it.
        /// </summary>
        private static int IntWrapper(Func<int> func, StringBuilder err, int defaultVal) {
            var errBefore = err.ToString();
            try {
                return func();
            } catch (Exception e) {
                StringUtil.writeException(e, err);
            } finally {
                // If neither func nor the catch changed err, text the caller left in it is
                // cleared, so leftover input does not read as a new error.
                if (err.ToString().Equals(errBefore)) {
                    // no known errors set err
                    StringUtil.clearString(err);
                }
            }
            // Reached only after an exception, since a normal return leaves from inside the try.
            return defaultVal;
        }

        /// <summary>
        /// Same error-buffer handling as IntWrapper for calls with no result. If a call writes
        /// exactly the text err already held, the buffer counts as unchanged and is cleared.
        /// </summary>
        private static void VoidWrapper(Action action, StringBuilder err) {
            var errBefore = err.ToString();
            try {
                action();
            } catch (Exception e) {
                StringUtil.writeException(e, err);
            } finally {
                if (err.ToString().Equals(errBefore)) {
                    // no known errors set err
                    StringUtil.clearString(err);
                }
            }
        }
    }
}
