/*
 * Keeps a list of validation errors keyed by property name plus error id, for callers that re-run
 * each rule and pass whether it currently fails. Check adds, updates or removes the entry for a
 * key depending on that condition, so repeating a check does not stack duplicates. HasErrors,
 * HasPropertyErrors and GetFullMessage only read the list, while Clear and ClearErrorMessage drop
 * entries directly without any condition.
 */
using System.Collections.Generic;
using System;

namespace QuavaNia
{
    public class ErrorHelper
    {
        public List<ErrorModel> ListOfErrors { get; set; } = new List<ErrorModel>();
        public bool HasErrors
        {
            get
            {
                return ListOfErrors.Count > 0;
            }
        }
        public IEnumerable<object> Messages { get; private set; }
        public void Check(bool condition, string propertyName, int errorId, string message)
        {
            // FindIndex gives the first entry matching both the id and the property name, or -1
            // when there is none, which the branches below test against.
            int n = ListOfErrors.FindIndex(delegate (ErrorModel x)
            {
                return x.ErrorId == errorId && x.PropertyName == propertyName;
            });

            // Trace: a true condition with no match adds an entry, and a true condition with a
            // match rewrites the text only when it differs. A false condition with a match removes
            // it, and a false condition with no match changes nothing.
            if (!condition && n >= 0)
            {
                ListOfErrors.RemoveAt(n);
            }
            else if (condition && n >= 0 && message != ListOfErrors[n].ErrorMessage)
            {
                ListOfErrors[n].ErrorMessage = message;
            }
            else if (condition && n == -1)
            {
                ListOfErrors.Add(new ErrorModel(propertyName, errorId, message));
            }
        }

        public void Clear()
        {
            ListOfErrors.Clear();
        }

        /// <summary>
        /// Messages are joined in list order, with a newline only between items, so one error gives
        /// its text alone and an empty list gives an empty string.
        /// </summary>
        public string GetFullMessage()
        {
            string ret = "";
            foreach (var item in ListOfErrors)
            {
                if (ret.Length > 0)
                {
                    ret += Environment.NewLine;
                }

                ret += item.ErrorMessage;
            }
            return ret;
        }

        public bool HasPropertyErrors(string propertyName)
        {
            List<ErrorModel> list = ListOfErrors.FindAll(delegate (ErrorModel x)
            {
                return x.PropertyName == propertyName;
            });

            return list != null && list.Count > 0;
        }

        /// <summary>
        /// Unlike Check, which touches only the first match, this removes every entry matching the
        /// pair.
        /// </summary>
        public void ClearErrorMessage(string propertyName, int errorId)
        {
            ListOfErrors.RemoveAll(delegate (ErrorModel x)
            {
                return x.PropertyName == propertyName && x.ErrorId == errorId;
            });
        }

    }

    public class ErrorModel
    {
        public string PropertyName { get; set; }
        public int ErrorId { get; set; }
        public string ErrorMessage { get; set; }

        public ErrorModel(string propertyName, int errorId, string message)
        {
            PropertyName = propertyName;
            ErrorId = errorId;
            ErrorMessage = message;
        }
    }
}
