/*
 * Appends name=value pairs to a base address as a query string, adding '?' only when the address
 * has none and '&' between pairs.
 */
using System;
using System.Text;
using System.Collections.Specialized;

namespace WindowsInstaller {
    internal class URLComposer {

        enum QuestionState {
            QUESTION_ABSENT,
            QUESTION_LAST,
            QUESTION_PRESENT,
        }
        /// <summary>
        /// Only the first '?' counts: "a?" is QUESTION_LAST, "a?x=1" is QUESTION_PRESENT and "a" is
        /// QUESTION_ABSENT.
        /// </summary>
        static private QuestionState GetQuestionState(string baseAddress) {
            int pos = baseAddress.IndexOf('?');
            if(pos == -1) {
                return QuestionState.QUESTION_ABSENT;
            }
            if(pos == baseAddress.Length - 1) {
                return QuestionState.QUESTION_LAST;
            }
            return QuestionState.QUESTION_PRESENT;
        }
        /// <summary>
        /// Example: "a" with pid=1 and agentId=b gives "a?pid=1&amp;agentId=b", while "a?x=1" gives
        /// "a?x=1&amp;pid=1&amp;agentId=b". Values go in unencoded, so the "{0}" value the report
        /// factory adds stays a format placeholder.
        /// </summary>
        public static string Compose(string baseAddress, NameValueCollection parameters) {
            StringBuilder sb = new StringBuilder();
            sb.Append(baseAddress);
            QuestionState state = GetQuestionState(baseAddress);
            if(state == QuestionState.QUESTION_ABSENT) {
                sb.Append('?');
            }
            bool isFirst =
                state == QuestionState.QUESTION_LAST ||
                state == QuestionState.QUESTION_ABSENT;
            foreach(string key in parameters) {
                string value = parameters.Get(key);
                if(isFirst) {
                    isFirst = false;
                } else {
                    sb.Append('&');
                }
                sb.Append(key);
                sb.Append('=');
                sb.Append(value);
            }
            return sb.ToString();
        }
    }
}
