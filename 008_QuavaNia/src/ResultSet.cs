/*
 * Carries the outcome of an operation as a data contract: a numeric return code, optional result
 * objects, a tag, a message and the last exception. IsOK counts codes 200 to 299 and the unset 0
 * as success, while GetResultCategory sorts each code into OK, Warning or Error for display. The
 * exception object itself is not serialized; its setter copies the outer and inner messages into
 * serialized string properties. GetResultValuesOnError lets one result take over a failing result
 * from a called step, and the formatting methods render the state as text.
 */
using System;
using System.Runtime.Serialization;

namespace QuavaNia
{
    [DataContract]
    public class ResultSet
    {
        public ResultSet() : this(null)
        {
        }

        /// <summary>
        /// Clear runs first so every field starts reset; a non-null argument then overrides only
        /// the return code, so passing null leaves the code at 0.
        /// </summary>
        public ResultSet(ResultSet.ReturnCodes? initialReturnCode) 
        {
            Clear();
            if (initialReturnCode != null)
            {
                ReturnCode = (ReturnCodes)initialReturnCode;
            }
        }

        public void Clear()
        {
            // 0 is not a named code: IsOK treats it as OK, but GetResultCategory maps it to
            // category 0, which is not a named category either.
            ReturnCode = 0;
            Result = null;
            Tag = null;
            // Going through the property setter also nulls LastExceptionMessage and
            // LastInnerExceptionMessage.
            LastException = null;
            Message = null;
        }

        public enum ReturnCategories
        {
            OK = 1,
            Warning = 2,
            Error = 3,
        }

        public enum ReturnCodes
        {
            OK = 200,
            FolderDoesNotExistSoftdeletedInsteadOfMovedTo = 250,
            FolderDoesNotExistMovedToDeletedItemsInsteadOfMovedTo = 251,
            FolderDoesNotExistHarddeletedInsteadOfMovedTo = 252,
            FolderDoesNotExistMovedToDefaultFolder = 253,
            FolderDoesNotExistMovedToJunkFolder = 254,
            ProcessedWithLogOnly = 299,

            BadRequest = 400,
            Unauthorized = 401,
            UndefinedClientError = 499,

            ConnectionFailureEWS = 500,
            ConnectionFailureGraphAPI = 501,
            ServiceRequestExceptionEWS = 502,
            UndefinedServerError = 599,

            ProcessingError = 800,
            ProcessedWithWarning = 802,
            ProcessedWithError = 803,
            ProcessingErrorMissingRule = 804,
            ProcessingWarningNoMessages = 805,
            ProcessingErrorMissingEmailMessage = 806,

            FileNameError = 900,
            FileNotFound = 901,
            FileReadError = 902,
            FileContentError = 903,
            DestinationFolderDoesNotExist = 904,
            FolderDoesNotExist = 905,
            FileWriteError = 906,
            ValidationError = 940,
            XMLSerializationError = 950,
            XMLDeserializationError = 951,
            JSONSerializationError = 952,
            JSONDeserializationError = 953,
        }

        [DataMember]
        public ReturnCodes ReturnCode { get; set; }
        [DataMember]
        public object[] Result { get; set; }
        [DataMember]
        public object Tag { get; set; }

        private System.Exception lastException = null;
        [IgnoreDataMember]
        public System.Exception LastException
        {
            get
            {
                return lastException;
            }
            // Each assignment refreshes both message strings, so they stay in step with the
            // exception. Null gives null for both, and an exception without an inner one gives a
            // null inner message.
            set
            {
                lastException = value;
                LastExceptionMessage = lastException?.Message;
                LastInnerExceptionMessage = lastException?.InnerException?.Message;
            }
        }

        [DataMember]
        public string LastExceptionMessage { get; set; }
        [DataMember]
        public string LastInnerExceptionMessage { get; set; }

        [DataMember]
        public string Message { get; set; }

        [IgnoreDataMember]
        public bool IsOK
        {
            get
            {
                // Example: 250 and 299 are OK and 400 is not; the category switch, however, counts
                // 299 as a Warning.
                return ((int)this.ReturnCode >= 200 && (int)this.ReturnCode <= 299) || this.ReturnCode == 0;
            }
        }

        public override string ToString()
        {
            // Falls back to the default type name when the JSON helper returns null, empty or
            // whitespace.
            string json = QuavaNia.ToolBox.ToJsonString(this);
            if (string.IsNullOrWhiteSpace(json))
            {
                json = base.ToString();
            }
            return json;
        }

        /// <summary>
        /// Takes over return code, exception and message of the given result set if its return code is not in the OK range.
        /// </summary>
        public void GetResultValuesOnError(ResultSet resultSet)
        {
            // Example: a source with 500 overwrites this code, exception and message, while 200 or
            // 253 leaves this instance untouched. A source still at 0 lies below 200 and is taken
            // over as well. Result and Tag are never copied.
            if((int)resultSet.ReturnCode < 200 || (int)resultSet.ReturnCode > 299)
            {
                this.ReturnCode = resultSet.ReturnCode;
                this.LastException = resultSet.LastException;
                this.Message = resultSet.Message;
            }
        }

        [IgnoreDataMember]
        public ResultSet.ReturnCategories ReturnCategory
        {
            get
            {
                return GetResultCategory(ReturnCode);
            }
        }

        public ReturnCategories GetResultCategory(ReturnCodes returnCode)
        {
            // Warning cases are interleaved with error cases, and every case that only breaks
            // falls through to the Error return after the switch. So 800 is Error but 904 is
            // Warning.
            switch (returnCode)
            {
                case ReturnCodes.OK:
                case ReturnCodes.FolderDoesNotExistSoftdeletedInsteadOfMovedTo:
                case ReturnCodes.FolderDoesNotExistMovedToDeletedItemsInsteadOfMovedTo:
                case ReturnCodes.FolderDoesNotExistHarddeletedInsteadOfMovedTo:
                case ReturnCodes.FolderDoesNotExistMovedToDefaultFolder:
                case ReturnCodes.FolderDoesNotExistMovedToJunkFolder:
                    return ReturnCategories.OK;
                case ReturnCodes.ProcessedWithLogOnly:
                    return ReturnCategories.Warning;
                case ReturnCodes.BadRequest:
                case ReturnCodes.Unauthorized:
                    return ReturnCategories.Error;
                case ReturnCodes.UndefinedClientError:
                case ReturnCodes.ConnectionFailureEWS:
                case ReturnCodes.ConnectionFailureGraphAPI:
                case ReturnCodes.ServiceRequestExceptionEWS:
                case ReturnCodes.UndefinedServerError:
                case ReturnCodes.ProcessingError:
                    break;
                case ReturnCodes.ProcessedWithWarning:
                    return ReturnCategories.Warning;
                case ReturnCodes.ProcessedWithError:
                case ReturnCodes.ProcessingErrorMissingRule:
                    break;
                case ReturnCodes.ProcessingWarningNoMessages:
                    return ReturnCategories.Warning;
                case ReturnCodes.ProcessingErrorMissingEmailMessage:
                case ReturnCodes.FileNameError:
                case ReturnCodes.FileNotFound:
                case ReturnCodes.FileReadError:
                case ReturnCodes.FileContentError:
                    break;
                case ReturnCodes.DestinationFolderDoesNotExist:
                    return ReturnCategories.Warning;
                case ReturnCodes.FolderDoesNotExist:
                case ReturnCodes.FileWriteError:
                case ReturnCodes.ValidationError:
                case ReturnCodes.XMLSerializationError:
                case ReturnCodes.XMLDeserializationError:
                case ReturnCodes.JSONSerializationError:
                case ReturnCodes.JSONDeserializationError:
                    break;
                default:
                    // Codes with no case, including the reset value 0, map to category 0 rather
                    // than to OK, Warning or Error.
                    return 0;
            }
            return ReturnCategories.Error;
        }
        public static ReturnCategories GetResultCategory(ResultSet resultSet)
        {
            // A null result set yields category 0 instead of throwing.
            if (resultSet == null)
            {
                return 0;
            }

            return resultSet.ReturnCategory;
        }

        public string GetResultInformation()
        {
            // Everything goes on one line, with the parts separated by the text in {0}. {2:000}
            // pads the code to three digits, so an unset code shows as 000.
            return String.Format("Message category:   {1}{0}" +
                "Return code:   {2:000} | {3}{0}" +
                "Message:   {4}",
                "  ---  ", ReturnCategory.ToString(), (int)ReturnCode, ReturnCode.ToString(), Message);
        }

        public string GetFullResultInformation()
        {
            return GetFullResultInformation(null);
        }

        public string GetFullResultInformation(string headline)
        {
            string s = "";
            // A null or whitespace headline is left out; otherwise it is followed by a blank line.
            if (!string.IsNullOrWhiteSpace(headline))
            {
                s = String.Format("{1}{0}{0}", System.Environment.NewLine, headline);
            }

            // Unlike GetResultInformation, each part ends with a newline, and the exception is
            // appended through its ToString; it formats as empty when there is none.
            s += String.Format("Message category:   {1}{0}" +
                "Return code:   {2:000} | {3}{0}" +
                "Message:   {4}{0}" +
                "Exception:   {5}{0}",
                System.Environment.NewLine, ReturnCategory.ToString(), (int)ReturnCode, ReturnCode.ToString(), Message, LastException);
            return s;
        }
    }
}
