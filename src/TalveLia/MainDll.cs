using System;
using System.Runtime.InteropServices;
using System.Management;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Reflection;

namespace TalveLia
{
    public class MainDll
    {
        static bool isLicenceOk = false;
        static string AccessKey = "";
        static DateTime lastCheck = DateTime.Now;
        static string title = "Wave Cumulative Volume - vendor.example";
        static string ProductName = "CUMULATIVEVOLUME";
        public static bool initek()
        {
            // The handler answers every failed assembly lookup with the embedded Newtonsoft.Json
            // image, whatever name was asked for. Call initek before License so that JsonConvert
            // can resolve.
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object sender, ResolveEventArgs args)
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalveLia.Newtonsoft.Json.dll"))
                {
                    byte[] assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
            return true;
        }
        #region LICENCE
        public static bool getStatus()
        {
            try
            {
                var currentDate = DateTime.Now;
                var diff = currentDate - lastCheck;
                // A result older than 16 hours 1 minute since the last License call counts as
                // unlicensed. Before any License call, lastCheck is the class load time and
                // isLicenceOk is still false.
                if (diff > new TimeSpan(16,1,0))
                {
                    return false;
                }
                else
                {
                    return isLicenceOk;
                }
                
            }
            catch (Exception xcp) { MessageBox.Show(xcp.ToString()); }
            return false;
        }

        [return: MarshalAs(UnmanagedType.LPTStr)]
        public static string getAccessKey()
        {
            return AccessKey;
        }

        public class ResponseJSON
        {
            public string days { get; set; }
            public string url { get; set; }
            public string trial { get; set; }

        }
        public static int License([MarshalAsAttribute(UnmanagedType.LPTStr)] string AccountName, bool showInfo)
        {
            // The timer restarts even when the check below fails or throws.
            lastCheck = DateTime.Now;
            bool isPP = false;
            try
            {


                // Only the pl-PL or neutral pl culture gets the Polish messages; every other
                // culture gets English.
                if (System.Globalization.CultureInfo.CurrentCulture.Name == "pl-PL" || System.Globalization.CultureInfo.CurrentCulture.Name == "pl")
                {
                    isPP = true;
                }

                string HWID = getHwId();
               
                HWID = RemoveWhitespace(HWID);

                using (WebClient client = new WebClient())
                {
                    // The TALVELIA_LICENCE_URL environment variable, when set, replaces the
                    // default licence endpoint.
                    string result = client.DownloadString((Environment.GetEnvironmentVariable("TALVELIA_LICENCE_URL") ?? "https://licensing.example/licence/") + "?acc=" + Uri.EscapeDataString(AccountName ?? "") + "&cn=" + ProductName + "&hwid=" + Uri.EscapeDataString(HWID));
                    ResponseJSON res = JsonConvert.DeserializeObject<ResponseJSON>(result);
                    string url = res.url;
                    // Convert.ToInt32 turns a null string into 0. A missing trial field therefore
                    // takes the paid branch, and a missing days field counts as a valid licence.
                    int trial = Convert.ToInt32(res.trial);
                    int days = Convert.ToInt32(res.days);

                    string message = "";

                    if (days >= 0)
                    {
                        if (trial == 1)
                        {
                            // This sets the trial access key. Choosing Yes below returns -1 but
                            // leaves isLicenceOk true.
                            AccessKey = "ralsanixtrial";
                            isLicenceOk = true;
                            message = "Twoja wersja próbna kończy się za " + days + " dni.\n\n\nCzy chcesz teraz zakupić nową licencję?";
                            if (!isPP)
                            {
                                message = "Your trial version expires in " + days + " days.\n\n\nDo you wish to purchase new licence now?";
                            }

                            if (showInfo)
                            {
                                var diag = MessageBox.Show(message, title, MessageBoxButtons.YesNo);

                                if (diag == DialogResult.Yes)
                                {
                                    System.Diagnostics.Process.Start(url);
                                    return -1;
                                }
                            }

                        }
                        else
                        {
                            AccessKey = "ralsanixpayed";
                            isLicenceOk = true;
                            // Paid licences show the renewal prompt only in their last 7 days, and
                            // only when showInfo is set.
                            if (days < 8)
                            {
                                message = "Twoja aktualna licencja kończy się za " + days + " dni.\nZapraszamy do wykupienia nowej licencnji.\n\nCzy chcesz teraz zakupić nową licencję?";
                                if (!isPP)
                                {
                                    message = "Your current license expires in " + days + " days.\nWe invite you to buy new licence.\n\nDo you wish to buy new license now?";
                                }
                                if (showInfo)
                                {
                                    var diag = MessageBox.Show(message, title, MessageBoxButtons.YesNo);


                                    if (diag == DialogResult.Yes)
                                    {
                                        System.Diagnostics.Process.Start(url);
                                        isLicenceOk = false;
                                        return -1;
                                    }
                                }
                            }
                            
                        }
                        // 1 means licensed and the user was not sent to the purchase page. -1
                        // covers every other outcome.
                        return 1;
                    }
                    else
                    {
                        message = "Twoja licencja wygasła.\nAby dalej używać programu zapraszamy do zakupu.\n\n\nCzy chcesz teraz zakupić nową licencję?";
                        if (!isPP)
                        {
                            message = "Your license has expired.\nTo continue using the program we invite you to buy it.\n\n\nDo you wish to purchase new licence now?";
                        }
                        // An expired licence always shows this dialog, whatever showInfo says.
                        var diag = MessageBox.Show(message, title, MessageBoxButtons.YesNo);
                        if (diag == DialogResult.Yes)
                        {
                            System.Diagnostics.Process.Start(url);
                            isLicenceOk = false;
                            return -1;
                        }
                        else if (diag == DialogResult.No)
                        {
                            isLicenceOk = false;
                            return -1;
                        }

                        isLicenceOk = false;
                        return -1;

                    }
                }
            }
            catch (Exception xcp) { MessageBox.Show(xcp.ToString()); }
            // After an exception, isLicenceOk keeps its value from the previous call.
            return -1;
        }

        #endregion



        public static double getValue(int lp, double H, double L, double O, double C)
        {
            // Until a successful License call, every lp returns 0. With a licence, lp 1-4 and 7
            // return the close, 5 the high, 6 the low, and anything else 0.
            if (!isLicenceOk) { return 0.0; }
            if (lp == 1) { return C; }
            if (lp == 2) { return C; }
            if (lp == 3) { return C; }
            if (lp == 4) { return C; }
            if (lp == 5) { return H; }
            if (lp == 6) { return L; }
            if (lp == 7) { return C; }
            if (lp == 8) { return 0.0; }
            return 0.0;
        }

        /// <summary>
        /// A null input throws. getHwId returns an empty string at worst, never null.
        /// </summary>
        public static string RemoveWhitespace(string input)
        {
            string tmpStr = "";

            foreach( char c in input)
            {
                if (!Char.IsWhiteSpace(c))
                {
                    tmpStr += c;
                }
            }

            return tmpStr;
        }

        static string getHwId()
        {
            string Win32_PhysicalMedia = "Win32_PhysicalMedia";
            string queryKey = "SerialNumber";

            String returnstring = "";

            try
            {
                ManagementClass managClass = new ManagementClass(Win32_PhysicalMedia);
                ManagementObjectCollection managCollection = managClass.GetInstances(); foreach (ManagementObject managObj in managCollection)
                {

                    // The first instance whose serial reads without error wins. Instances without
                    // a serial are skipped, and if none has one the id is an empty string.
                    if (returnstring == "")
                    {
                        try
                        {
                            returnstring = managObj[queryKey].ToString();
                            break;
                        }
                        catch { };
                    }

                }

            }
            catch (Exception xcp)
            {
            }
            return returnstring;
        }
    }
}
