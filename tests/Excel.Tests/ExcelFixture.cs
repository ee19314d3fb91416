using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rensaren.ExcelStandIn;
using Rensaren.Hub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rensaren.ExcelDriver.Tests {
    /// <summary>
    /// Excel's stand-in with the add-in loaded, and the hub stand-in it is connected to, shared by
    /// every test: the driver finds the hub through a temporary application data folder of its own.
    /// </summary>
    public sealed class ExcelFixture : IDisposable {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "excel-tests-" + Guid.NewGuid().ToString("N"));
        public readonly ExcelThread Excel = new ExcelThread();
        public HubServer Hub;
        private int _copies;

        public ExcelFixture() {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
            Excel.Start();
            Open("Budget");
            Open("Sales");
            Hub = Connect(null);
        }

        /// <summary>A hub of its own, forbidding the kinds given, with the add-in connected to it.</summary>
        public HubServer Connect(IList<string> forbid) {
            Excel.Run("press Disconnect");
            var hub = new HubServer("excel-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8), null, forbid, null);
            hub.WriteEndpoint(Path.Combine(Folder, "config"));
            hub.Start();
            Excel.Run("press Connect");
            Assert.True(hub.WaitFor(message => Method(message) == "hello", TimeSpan.FromSeconds(20)));
            Assert.True(Until(() => Excel.Run("ribbon").Contains("Rensaren: подключено")));
            return hub;
        }

        /// <summary>A fresh copy of a sample opened in Excel; returns its workbook's name.</summary>
        public string Open(string sample) {
            string name = sample + Interlocked.Increment(ref _copies) + ".txt";
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", sample + ".txt"), Path.Combine(Folder, name));
            Assert.Equal("opened " + name, Excel.Run("open " + Path.Combine(Folder, name)));
            return name;
        }

        /// <summary>The key the hub last heard for a workbook, from hello or from hub.document_opened.</summary>
        public string Key(string title) {
            string key = null;
            Assert.True(Until(() => (key = Hub.Received.AsEnumerable().Reverse().SelectMany(Documents)
                .Where(document => (string)document["title"] == title).Select(document => (string)document["key"]).FirstOrDefault()) != null));
            return key;
        }

        private static IEnumerable<IDictionary<string, object>> Documents(IDictionary<string, object> message) {
            var parameters = Get(message, "params");
            if (Method(message) == "hello") return ((object[])parameters["documents"]).Cast<IDictionary<string, object>>().Reverse();
            if (Method(message) == "hub.document_opened") return new[] { parameters };
            return new IDictionary<string, object>[0];
        }

        /// <summary>A request from the hub, JSON written with ' for "; returns the reply's result, or its error.</summary>
        public IDictionary<string, object> Request(string method, string json) {
            var reply = Hub.Request(method, json.Replace('\'', '"'), TimeSpan.FromSeconds(30));
            Assert.NotNull(reply);
            return Get(reply, "result") ?? Get(reply, "error");
        }

        /// <summary>A workbook.edit of the given operations, as the hub sends it.</summary>
        public IDictionary<string, object> Edit(string key, string operations, bool confirmed = false) {
            return Request("workbook.edit", "{'key':'" + key + "','label':'Правка'" + (confirmed ? ",'confirmed':true" : "")
                + ",'operations':[" + operations + "]}");
        }

        public static string Method(IDictionary<string, object> message) {
            object method;
            return message.TryGetValue("method", out method) ? method as string : null;
        }

        public static IDictionary<string, object> Get(IDictionary<string, object> map, string name) {
            object value;
            return map.TryGetValue(name, out value) ? value as IDictionary<string, object> : null;
        }

        public static bool Until(Func<bool> done) {
            for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(50))
                if (done()) return true;
            return false;
        }

        public void Dispose() {
            Excel.Run("quit");
            Hub.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Excel")]
    public sealed class ExcelCollection : ICollectionFixture<ExcelFixture> {
    }
}
