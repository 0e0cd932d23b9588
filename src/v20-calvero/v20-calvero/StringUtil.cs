/*
 * Writes messages into caller-supplied builders, clearing them first so each builder holds only
 * the latest message.
 */
using System;
using System.Text;

namespace v20_calvero {
    public static class StringUtil {

        public static void writeString(string str, StringBuilder sb) {
            sb.Clear().Append(str);
        }

        public static void writeException(Exception e, StringBuilder sb) {
            // The innermost exception's message is used, so one wrapped by Result's
            // AggregateException shows its own text.
            writeString(e.GetBaseException().Message, sb);
        }

        public static void clearString(StringBuilder sb) {
            sb.Clear();
        }
    }
}
