// Does MetaTrader 4's part: calls v20-calvero.dll as an indicator would.
using System;
using System.Globalization;
using System.Text;
using static v20_calvero.V20CalveRo;

// Drives the DLL's exported functions in the order an indicator would: the GMT offset first, then
// the credentials, then for each book kind a fetch that returns a refnum, a size query, the bucket
// arrays, the metadata and a free. Arguments 0 to 3 go to InitCreds, 4 is the offset, 5 the
// instrument and 6 the MT4 time. Every call shares the one err builder, and PrintErr shows its
// text after each call.
var err = new StringBuilder(1024);
InitTimeZoneInfo(int.Parse(args[4]), err);
PrintErr();
InitCreds(args[0], double.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2]), int.Parse(args[3]), err);
PrintErr();
Book("OrderBook", OrderBook(args[5], int.Parse(args[6]), err), OrderBook_Sz, OrderBook_BookData, OrderBook_MetaData, OrderBook_Free);
Book("PositionBook", PositionBook(args[5], int.Parse(args[6]), err), PositionBook_Sz, PositionBook_BookData, PositionBook_MetaData, PositionBook_Free);

void Book(string name, int refnum, Func<int, StringBuilder, int> sz, Action<int, double[], double[], double[], int, StringBuilder> bookData,
          Action<int, double[], double[], int, StringBuilder, StringBuilder, StringBuilder> metaData, Action<int, StringBuilder> free) {
    Console.WriteLine(name + ": refnum " + refnum);
    PrintErr();
    var size = sz(refnum, err);
    PrintErr();
    // A negative size means the refnum named no book, as after a failed fetch or a free, so
    // nothing is read.
    if (size < 0) {
        return;
    }
    // The metadata arrays hold one value each because the metadata call is passed an array size of
    // 1; the tests show a size of 2 is refused.
    double[] shortCounts = new double[size], longCounts = new double[size], prices = new double[size], bucketWidth = new double[1], price = new double[1];
    bookData(refnum, shortCounts, longCounts, prices, size, err);
    PrintErr();
    StringBuilder time = new StringBuilder(64), instrument = new StringBuilder(64);
    metaData(refnum, bucketWidth, price, 1, time, instrument, err);
    PrintErr();
    Console.WriteLine("  time " + time + ", instrument " + instrument + ", price " + price[0] + ", bucket width " + bucketWidth[0]);
    for (int i = 0; i < size; i++) {
        Console.WriteLine("  price " + prices[i] + ": long " + longCounts[i] + "%, short " + shortCounts[i] + "%");
    }
    // Freeing drops the book from the DLL's cache, after which the refnum is invalid.
    free(refnum, err);
    PrintErr();
}

void PrintErr() {
    if (err.Length > 0) {
        Console.WriteLine("  err: " + err);
    }
}
