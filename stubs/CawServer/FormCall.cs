// Stand-in for the CAW server: what a sync, update and web-service request share, a form post
// answered under the state's lock, with its param[...] fields and uploaded files.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CawServer
{
    public class FormCall
    {
        public State State;
        public IFormCollection Form;

        /// <summary>
        /// Maps a form post; its reply is computed under the state's lock, one request at a time.
        /// </summary>
        public static void MapPost(WebApplication app, string path, State state, Func<HttpContext, IFormCollection, IResult> handle)
        {
            app.MapPost(path, async (HttpContext http) =>
            {
                IFormCollection form = await http.Request.ReadFormAsync();
                lock (state)
                {
                    return handle(http, form);
                }
            });
        }

        public string P(string name)
        {
            return Form["param[" + name + "]"].ToString();
        }

        public bool Has(string name)
        {
            return Form.ContainsKey("param[" + name + "]");
        }

        public byte[] FileBytes(string name)
        {
            IFormFile file = Form.Files[name];
            if (file == null)
                return new byte[0];
            var ms = new System.IO.MemoryStream();
            file.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
