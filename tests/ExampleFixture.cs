using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace tests
{
    /// <summary>
    /// Starts the example as the README's start command does (example/run: the stand-in theme
    /// service, fastcgi-mono-server4 and nginx on 127.0.0.1), waits until it answers, and stops
    /// the script by its process id at the end, which stops what it started.
    /// </summary>
    public class ExampleFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri("http://127.0.0.1:8480") };
        private readonly Process run;

        public ExampleFixture()
        {
            run = Process.Start("bash", Path.Combine(Root, "example", "run"));
            for (var deadline = DateTime.Now.AddMinutes(3); DateTime.Now < deadline && !run.HasExited; Thread.Sleep(1000))
            {
                try { if (Client.GetAsync("/Home/Merge").Result.IsSuccessStatusCode) return; }
                catch (AggregateException) { }
            }
            Dispose();
            throw new InvalidOperationException("the example did not answer on 127.0.0.1:8480");
        }

        public string Get(string path) { return Client.GetStringAsync(path).Result; }

        public void Dispose()
        {
            if (!run.HasExited) Process.Start("kill", run.Id.ToString()).WaitForExit();
            run.WaitForExit();
        }

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "domain.theme.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
