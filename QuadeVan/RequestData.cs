/*
 * Builds the form fields sent with each request and renders them as key=value pairs joined by "&".
 * BuildRequestData always starts with the comm serial and one account field from CawContext, then
 * adds the caller's extras through RequestDataBuilder.
 */
using System;
using System.Collections.Generic;
using System.Text;

using QuadeVan.Context;

namespace QuadeVan
{
    public class RequestData
    {
        private Dictionary<string, object> _requestMap;
        private RequestData() {
            _requestMap = new Dictionary<string, object>();
        }

        public Dictionary<string, Object> RequestMap { get { return _requestMap; } }

        /// <summary>
        /// Keys and values go in as they are, with no escaping. For example, comm_serial "A1" and
        /// account_name "x" give "comm_serial=A1&amp;account_name=x". An empty map gives an empty
        /// string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            bool first = true;
            foreach (string k in _requestMap.Keys)
            {
                if (!first) {
                    builder.Append("&");
                }

                builder.Append(k).Append("=").Append(_requestMap[k]);

                first = false;
            }

            return builder.ToString();
        }

        public static RequestData BuildRequestData(Dictionary<string, object> extras)
        {
            // Required request data
            var builder = Builder()
                .AddParam("comm_serial", CawContext.CommSerial);

            // The GUID is sent when present; only an empty or null GUID falls back to the account
            // name.
            if (string.IsNullOrEmpty(CawContext.AccountGuid)) {
                builder.AddParam("account_name", CawContext.AccountName);
            }
            else {
                builder.AddParam("account_guid", CawContext.AccountGuid);
            }

            // Additional request data
            foreach(string k in extras.Keys) {
                // An extra whose key is already present, such as comm_serial, makes Dictionary.Add
                // throw ArgumentException.
                builder.AddParam(k, extras[k]);
            }

            // Build the request data
            return builder.Build();
        }

        public class RequestDataBuilder
        {
            private RequestData _requestData;

            public RequestDataBuilder()
            {
                _requestData = new RequestData();
            }

            public RequestDataBuilder AddParam(string key, object val)
            {
                _requestData._requestMap.Add(key, val);
                return this;
            }

            public RequestData Build() {
                return _requestData;
            }
        }

        public static RequestDataBuilder Builder() { return new RequestDataBuilder(); }
    }
}
