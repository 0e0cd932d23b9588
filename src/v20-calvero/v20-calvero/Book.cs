/*
 * Target shapes for the JSON that RESTClient deserializes: a response wraps one Book under
 * orderBook or positionBook, and every number in a book or bucket is kept as a string.
 */
namespace v20_calvero {
    public class Book {
        public string instrument;
        public string time;
        public string price;
        public string bucketWidth;
        public Bucket[] buckets;
    }

    public class Bucket {
        public string price;
        public string longCountPercent;
        public string shortCountPercent;
    }

    public class OrderBookWrapper {
        public Book orderBook;
    }

    public class PositionBookWrapper {
        public Book positionBook;
    }
}
