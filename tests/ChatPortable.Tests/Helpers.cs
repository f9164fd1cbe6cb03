/*
 * Supports the tests. FakeHandler answers HTTP requests from three dictionaries and is placed
 * inside an existing HttpClient through reflection. Reflect reads private fields, invokes private
 * methods, and pumps the WinForms message loop so window tests can wait for asynchronous work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelveZo.Tests {
    /// <summary>Answers requests from test data by address; an unknown address fails as offline.</summary>
    sealed class FakeHandler : HttpMessageHandler {
        internal readonly Dictionary<string, string> Replies = new Dictionary<string, string>();
        internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        internal readonly Dictionary<string, HttpStatusCode> Codes = new Dictionary<string, HttpStatusCode>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) {
            string url = request.RequestUri.AbsoluteUri;
            HttpStatusCode code;
            // Status codes are checked first, so a code registered for an address overrides any
            // reply or file for it.
            if (Codes.TryGetValue(url, out code)) return Task.FromResult(new HttpResponseMessage(code));
            if (Replies.ContainsKey(url)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Replies[url], Encoding.UTF8) });
            if (Files.ContainsKey(url)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Files[url]) });
            // An address found in none of the tables throws HttpRequestException, which callers
            // see as the network being down.
            throw new HttpRequestException("offline: " + url);
        }

        /// <summary>Puts this handler inside an existing client.</summary>
        internal FakeHandler Into(HttpClient client) {
            // HttpClient keeps its handler in a private field of its base HttpMessageInvoker. The
            // first field of that type is replaced, so later requests from any code holding this
            // client reach this handler.
            typeof(HttpMessageInvoker).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(f => f.FieldType == typeof(HttpMessageHandler)).SetValue(client, this);
            return this;
        }
    }

    static class Reflect {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// With a type given and a null target, the field is read as static; otherwise the target's
        /// runtime type is searched.
        /// </summary>
        internal static T Get<T>(object target, string name, Type type = null) {
            return (T)(type ?? target.GetType()).GetField(name, All).GetValue(target);
        }
        internal static object Call(object target, string name, params object[] args) {
            // Looks the method up by name alone; an overloaded name makes GetMethod throw
            // AmbiguousMatchException.
            return target.GetType().GetMethod(name, All).Invoke(target, args);
        }
        /// <summary>Runs the message loop until done or the time is up.</summary>
        internal static void Pump(int ms, Func<bool> done = null) {
            var clock = Stopwatch.StartNew();
            // done is checked before each pass. The method returns after ms either way without
            // saying which condition stopped it, so callers assert afterwards.
            while (clock.ElapsedMilliseconds < ms && (done == null || !done())) { Application.DoEvents(); Thread.Sleep(10); }
        }
    }
}
