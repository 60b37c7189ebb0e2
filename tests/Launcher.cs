using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Helper.Timing;
using MageLauncher.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MageLauncher.Tests
{
    public static class Launcher
    {
        /// <summary>
        /// Creates the main window as Program.Main does, with its handle, so that other threads write to it by messages.
        /// </summary>
        public static MainForm NewMainForm()
        {
            Program.MainForm = new MainForm();
            Program.MainForm.CreateControl();
            return Program.MainForm;
        }

        /// <summary>
        /// Keeps the window responding until the condition holds, for five seconds at most.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var interval = new Interval();

            while (!condition())
            {
                if (interval.ElapsedMilliseconds > 5000)
                {
                    return false;
                }

                TimeHelper.SpinApplication(20);
            }

            return true;
        }
    }

    /// <summary>
    /// Serves files at the patch server's address taken from the resources.
    /// </summary>
    public sealed class PatchServer : IDisposable
    {
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly HttpListener _listener = new HttpListener();

        public PatchServer()
        {
            _listener.Prefixes.Add(new Uri(Resources.URL_PatcherLauncher_Version).GetLeftPart(UriPartial.Authority) + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Add(string url, byte[] content)
        {
            _files[new Uri(url).AbsolutePath] = content;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    byte[] content;

                    if (_files.TryGetValue(context.Request.Url.AbsolutePath, out content))
                    {
                        context.Response.ContentLength64 = content.Length;
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }

                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
