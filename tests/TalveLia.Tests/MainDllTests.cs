using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using TalveLia;
using Xunit;

// MainDll is static: its tests share one state, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalveLia.Tests
{
    public class MainDllTests
    {
        const string JsonConvertName = "Newtonsoft.Json.JsonConvert, Newtonsoft.Json";

        [Fact]
        public void InitekLoadsJsonNetFromTheEmbeddedResource()
        {
            // A fresh domain, so that no other test has loaded Json.NET yet.
            AppDomain domain = AppDomain.CreateDomain("initek", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs the method inside the new domain, and MainDll's static state is
                // per domain, so results come back through SetData and GetData.
                domain.DoCallBack(LoadJsonNetAroundInitek);
                Assert.False((bool)domain.GetData("before"));
                // An assembly loaded from bytes has no file location.
                Assert.Equal("", domain.GetData("after"));
            }
            finally { AppDomain.Unload(domain); }
        }

        static void LoadJsonNetAroundInitek()
        {
            AppDomain.CurrentDomain.SetData("before", Type.GetType(JsonConvertName) != null);
            MainDll.initek();
            Type type = Type.GetType(JsonConvertName);
            AppDomain.CurrentDomain.SetData("after", type == null ? null : type.Assembly.Location);
        }

        [Fact]
        public void LicenseRefusedByTheServerShowsTheExpiryDialogAndGivesMinusOne()
        {
            MainDll.initek();
            string prefix = "http://127.0.0.1:" + FreePort() + "/licence/";
            Process server = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenceServer.exe"), prefix) { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The server's first line is printed after Start, so reading it waits until the
                // listener accepts requests.
                server.StandardOutput.ReadLine(); // listening
                Environment.SetEnvironmentVariable("TALVELIA_LICENCE_URL", prefix);
                List<string> pressed = new List<string>();
                using (Answer("No", pressed))
                {
                    Assert.Equal(-1, MainDll.License("tester", true));
                }
                Assert.Equal(new[] { "No" }, pressed);
                Assert.False(MainDll.getStatus());
                Assert.Equal("", MainDll.getAccessKey());
                // The server prints each request's query on its own line, so this second line is
                // the request License sent.
                Assert.StartsWith("acc=tester cn=CUMULATIVEVOLUME hwid=", server.StandardOutput.ReadLine());
            }
            finally
            {
                // Cleared in finally so that later tests never reach a server that has been
                // killed.
                Environment.SetEnvironmentVariable("TALVELIA_LICENCE_URL", null);
                server.Kill();
            }
        }

        [Fact]
        public void LicenseShowsTheErrorAndGivesMinusOneWhenTheServerIsUnreachable()
        {
            MainDll.initek();
            // Nothing listens on this port, so the connection fails.
            Environment.SetEnvironmentVariable("TALVELIA_LICENCE_URL", "http://127.0.0.1:" + FreePort() + "/licence/");
            try
            {
                List<string> pressed = new List<string>();
                using (Answer("OK", pressed))
                {
                    Assert.Equal(-1, MainDll.License("tester", true));
                }
                Assert.Equal(new[] { "OK" }, pressed);
            }
            finally { Environment.SetEnvironmentVariable("TALVELIA_LICENCE_URL", null); }
        }

        /// <summary>
        /// The port is released before use, so another process could take it in between.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Answers the dialog that License shows: a timer on the test's thread ticks inside the dialog's modal loop
        // and presses the named button, or closes a dialog that has none, so that the test fails instead of waiting.
        static Timer Answer(string button, List<string> pressed)
        {
            // This Windows Forms timer ticks on the thread's message loop, which the dialog's
            // modal loop keeps running.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                // Copied first, because closing a form changes OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // An ampersand only marks the access key, so "&No" counts as "No".
                    Button found = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
                    // With no such button the form's title is recorded, so a failed assertion
                    // names the dialog that appeared.
                    pressed.Add(found == null ? form.Text : button);
                    if (found != null) { found.PerformClick(); } else { form.Close(); }
                }
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void GetValueIsZeroWhileUnlicensed()
        {
            // Every licence attempt in these tests is refused, so the state stays unlicensed
            // whatever the order.
            Assert.Equal(0.0, MainDll.getValue(5, 2.5, 1.5, 2.0, 2.25));
        }

        [Fact]
        public void NoStatusNorKeyBeforeAnyLicence()
        {
            Assert.False(MainDll.getStatus());
            Assert.Equal("", MainDll.getAccessKey());
        }

        [Fact]
        public void RemoveWhitespaceDropsSpacesTabsAndLineEnds()
        {
            Assert.Equal("ABC123", MainDll.RemoveWhitespace(" AB\tC\r\n12 3 "));
        }
    }
}
