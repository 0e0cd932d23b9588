/*
 * Keeps fetched books under integer refnums that the caller passes back to read and free them.
 * Both kinds draw from one counter, so no refnum names both an order book and a position book, and
 * looking one kind's refnum up in the other dictionary gives null. The concurrent dictionaries and
 * Interlocked counter let several threads add, read and free at once.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace v20_calvero {
    // called from several indicator threads
    public static class Cache {

        /// <summary>
        /// Interlocked.Increment hands out 1, 2, 3 and so on without duplicates across threads, so
        /// 0 never names a book; after int.MaxValue it wraps to negative values.
        /// </summary>
        private static int lastRefnum = 0;
        private static readonly ConcurrentDictionary<int, Book> orderBooks = new ConcurrentDictionary<int, Book>(), positionBooks = new ConcurrentDictionary<int, Book>();

        public static int addOrderBook(Book book) {
            var refnum = Interlocked.Increment(ref lastRefnum);
            // The indexer stores the book, overwriting rather than throwing if the key already
            // exists.
            orderBooks[refnum] = book;
            return refnum;
        }

        public static int addPositionBook(Book book) {
            var refnum = Interlocked.Increment(ref lastRefnum);
            positionBooks[refnum] = book;
            return refnum;
        }

        public static Book getOrderBook(int refnum) {
            // An unknown or freed refnum gives null.
            return orderBooks.TryGetValue(refnum, out var book) ? book : null;
        }

        public static Book getPositionBook(int refnum) {
            return positionBooks.TryGetValue(refnum, out var book) ? book : null;
        }

        public static void freeOrderBook(int refnum) {
            // Freeing an unknown or already freed refnum does nothing.
            orderBooks.TryRemove(refnum, out _);
        }

        public static void freePositionBook(int refnum) {
            positionBooks.TryRemove(refnum, out _);
        }
    }
}
