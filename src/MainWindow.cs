/*
 * A WPF window that lets the user pick a file, or the executable of a running process, and uploads
 * it as multipart/form-data to a scanning service on one BackgroundWorker. When the upload
 * finishes, the completion handler reads the JSON reply. Status 201 opens an existing result page;
 * status 200 leads to three form POSTs (scan id, notify, scan start) and then a second
 * BackgroundWorker. That worker polls the scan's total and finished counts and opens the report
 * page in the browser. Static fields carry state between the steps: the upload reply and file
 * name, the two progress windows, the scan's sid, and the message strings that the language
 * selector reloads from XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Configuration;

namespace Uploader
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Running count of file bytes sent, set by MyUploader after each chunk and reset to 0 when
        /// scan polling begins.
        /// </summary>
        public static int total = 0;
        /// <summary>
        /// Runs MyUploader off the UI thread, and its completion handler continues the scan chain.
        /// The constructor also hands it to the uploading window through a static field.
        /// </summary>
        private BackgroundWorker bgWorker = new BackgroundWorker();
        /// <summary>
        /// Polls scan progress. It is started only from RunWorkerCompleted_Handler, after the
        /// scan-start request answers status 200.
        /// </summary>
        private BackgroundWorker bgWorker_scan = new BackgroundWorker();
        /// <summary>
        /// Raw reply body of the upload. DoWork_Handler writes it on the worker thread, and
        /// RunWorkerCompleted_Handler reads it on the UI thread and then clears it to "". An empty
        /// value there means the upload failed.
        /// </summary>
        public static string result = "";
        /// <summary>
        /// File name of the pending upload: the text after the last backslash of its path. The
        /// completion handler replaces it with its URL-encoded form before the scan requests and
        /// clears it when done.
        /// </summary>
        public static string f_name = "";
        /// <summary>
        /// Upload progress window, created anew for each upload; the progress and completion
        /// handlers of bgWorker write to it.
        /// </summary>
        public static uploading uu;
        /// <summary>
        /// Scan progress window, created on the UI thread by DoWork_Scan_Handler and closed when
        /// polling ends.
        /// </summary>
        public static progressForm pp;

        /// <summary>
        /// The message strings start with these values and are overwritten by setMessageValue from
        /// the language file, matched by a resource name equal to the field name.
        /// </summary>
        public static string main_do_you = "Do you need to upload files";
        public static string main_not_exceed = "Files should not exceed 30M.";
        public static string main_upload_error = "Upload Error.";
        public static string main_please_select = "Please select a file.";
        public static string main_tasks_cancel = "Background tasks cancelled.";
        public static string main_scan_error = "scan error.";
        /// <summary>
        /// Shown for scan-id status codes 401 to 408, one string per code, followed by the code
        /// itself.
        /// </summary>
        public static string main_error401 = "Memchache 错误！";
        public static string main_error402 = "此文件不是合法文件！";
        public static string main_error403 = "文件大小不能超过30M！";
        public static string main_error404 = "压缩包文件超过20个！";
        public static string main_error405 = "文件信息入库错误！";
        public static string main_error406 = "文件上传错误!";
        public static string main_error407 = "文件信息入库错误！";
        public static string main_error408 = "扫描调度出错！";
        /// <summary>
        /// Polling in DoWork_Scan_Handler stops when this is 0; that method sets it to 1 when
        /// polling starts and again when it ends.
        /// </summary>
        public static int process_flag = 1;
        /// <summary>
        /// Code of the chosen language. It selects the language file and is also a path segment of
        /// every report address opened in the browser.
        /// </summary>
        public static string _currentLang = "en";
        // Scheme and host of the scanning service's addresses, from App.config.
        public static string api_host = ConfigurationManager.AppSettings["api_host"];
        /// <summary>
        /// client_host serves the scan-id and scan-start requests, www_host the notify request,
        /// report_host the pages opened in the browser, and api_host the upload and the progress
        /// polls.
        /// </summary>
        public static string client_host = ConfigurationManager.AppSettings["client_host"];
        public static string www_host = ConfigurationManager.AppSettings["www_host"];
        public static string report_host = ConfigurationManager.AppSettings["report_host"];
        /// <summary>
        /// Builds the language list, wires both workers' events and hands the upload worker and
        /// this window to uploading's static fields. Closing this window ends the whole application
        /// through main_close.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.Closing += new CancelEventHandler(main_close);
            // Value is the language code matched in Combotype_SelectionChanged and used in report
            // addresses; Name is the text the list shows.
            List<CategoryInfo> languages = new List<CategoryInfo>
            {
                new CategoryInfo { Name = "Česky", Value = "cs" },
                new CategoryInfo { Name = "Deutsch", Value = "de" },
                new CategoryInfo { Name = "English", Value = "en" },
                new CategoryInfo { Name = "Español", Value = "es-ar" },            
                new CategoryInfo { Name = "Le français", Value = "fr" },
                new CategoryInfo { Name = "lingua italiana", Value = "it" },
                new CategoryInfo { Name = "日本語", Value = "ja" },
                new CategoryInfo { Name = "한국어", Value = "ko" },
                new CategoryInfo { Name = "Nederlands", Value = "nl" },
                new CategoryInfo { Name = "Polski", Value = "pl" },
                new CategoryInfo { Name = "Português", Value = "pt-br" },
                new CategoryInfo { Name = "romanesc", Value = "ro" },
                new CategoryInfo { Name = "русский", Value = "ru" },
                new CategoryInfo { Name = "ไทย", Value = "th" },
                new CategoryInfo { Name = "Türk dili", Value = "tr" },
                new CategoryInfo { Name = "Українська", Value = "uk" },
                new CategoryInfo { Name = "中文", Value = "zh-cn" },
                new CategoryInfo { Name = "中文繁體", Value = "zh-tw" }
               
            };
            
            combotype.ItemsSource = languages;
            combotype.DisplayMemberPath = "Name";
            combotype.SelectedValuePath = "Value";
            // Index 2 is the English entry, which matches the default "en" of _currentLang and the
            // English default message strings.
            combotype.SelectedIndex = 2;

            // Progress reports from this worker carry byte counts, not percentages, and MyUploader
            // checks for cancellation between chunks.
            bgWorker.WorkerReportsProgress = true;
            bgWorker.WorkerSupportsCancellation = true;
            bgWorker.DoWork += new DoWorkEventHandler(DoWork_Handler);
            bgWorker.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged_Handler);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted_Handler);

            bgWorker_scan.WorkerReportsProgress = true;
            bgWorker_scan.WorkerSupportsCancellation = true;
            bgWorker_scan.DoWork += new DoWorkEventHandler(DoWork_Scan_Handler);
            bgWorker_scan.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged_Scan_Handler);
            bgWorker_scan.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted_Scan_Handler);

            // uploading reads these static fields; they are filled before any uploading window
            // exists.
            uploading.bgWorker = bgWorker;
            uploading.w1 = this;

        }

        /// <summary>
        /// Fills the list with one anonymous object per running process. The double-click and
        /// button handlers parse its ToString text back into a path, so the order of these three
        /// properties matters.
        /// </summary>
        private void Processlist_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Processlist.Items.Clear();
                //Get list of processes that are running on local computer;
                Process[] PList = Process.GetProcesses(".");
                foreach (Process P in PList)
                {
                    // Reading MainModule throws for processes whose modules can't be read, such as
                    // many system processes; those are skipped rather than listed without a path.
                    try
                    {
                        Processlist.Items.Add(new
                        {
                            processID = P.Id.ToString(),
                            processName = P.ProcessName.ToString(),
                            directory = P.MainModule.FileName.ToString()
                        });
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            catch(Exception ee)
            {
                MessageBox.Show("Processlist_Loaded error "+ee.Message);
            }

        }
         /// <summary>
         /// Shutting down ends the whole application, hidden windows included.
         /// </summary>
         private void Button_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }
        /// <summary>
        /// Lets the user pick any file and asks for confirmation. It then checks the file's
        /// multipart body size against the 30 MB cap and starts the upload worker with the path and
        /// name.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
{
    try
    {
        // A Windows Forms dialog is used from WPF. No Filter is set, so every file is offered.
        System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
        openFileDialog1.InitialDirectory = @"c:\";
        openFileDialog1.FilterIndex = 2;
        openFileDialog1.RestoreDirectory = true;
        if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            MessageBoxResult result1=MessageBox.Show(main_do_you + " " + openFileDialog1.FileName + "?", "Tips", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result1 == MessageBoxResult.OK)
            {
                string filepath = openFileDialog1.FileName;
                Console.WriteLine(filepath);
                // The name is the text after the last backslash; for C:\tools\a.exe it is a.exe.
                string[] tt = filepath.Split('\\');
                string filename = tt[tt.Length - 1];
                f_name = filename;

                // getLength measures the whole multipart body, header and footer included, so the
                // cap covers slightly more than the file bytes.
                long ff = getLength(filepath);
                // 31457280 is 30 × 1024 × 1024 bytes.
                if (ff < 31457280L)
                {
                    uu = new uploading();
                    uploading.w1 = this;
                    uu.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    uu.Show();
                    // The bar's maximum is the body length, while progress reports count file
                    // bytes only, so the bar stops a little short of full.
                    uu.progressBar.Maximum = ff;
                    // The main window stays hidden until a completion or error path makes it
                    // visible again.
                    this.Visibility = Visibility.Hidden;
                    // When the worker is already busy, no new upload starts for this file.
                    if (!bgWorker.IsBusy)
                    {
                        string[] strings = { filepath, filename };
                        // DoWork_Handler unpacks this array as {path, name} in that order.
                        bgWorker.RunWorkerAsync(strings);
                    }
                }
                else
                {
                    MessageBox.Show(main_not_exceed);
                    this.Visibility = Visibility.Visible;
                }
            }
        }

    }
    catch (Exception ee)
    {
        // Any exception while picking or measuring the file shows the message and brings the main
        // window back.
        MessageBox.Show(main_upload_error + " " + ee.Message);
        this.Visibility = Visibility.Visible;
    }
}

       /// <summary>
       /// Uploads the executable of the double-clicked process. Button_Click_2 does the same for
       /// the selected row.
       /// </summary>
       private void Processlist_MouseDoubleClick(object sender, MouseButtonEventArgs e)//List 双击
        {
            int id = Processlist.SelectedIndex;
            try
            {
                if (id >= 0)
                {
                    IList i = Processlist.SelectedItems;
                    // ToString of the anonymous item gives text in the form shown below.
                    string ttt = i[0].ToString();
                    
                    //processID = 17716, processName = AcroRd32, directory = C:\Program Files (x86)\Adobe\Reader 9.0\Reader\AcroRd32.exe}
                    string[] tt = ttt.Split('=');

                    // Splitting on '=' gives four parts, and the fourth is the path followed by "
                    // }". Trimming and removing the brace leaves the bare path, so " C:\x\a.exe }"
                    // becomes "C:\x\a.exe".
                    string directory = tt[3].TrimEnd().Replace("}","").Trim();
                    Console.WriteLine(">>>>>>>>>>>>>" + directory);
                    string[] tt2 = directory.Split('\\');
                    string filename = tt2[tt2.Length - 1];
                    f_name = filename;

                    // Same 30 MB body cap as for a file picked in the dialog.
                    long ff = getLength(directory);
                    if (ff < 31457280L)
                    {
                        uu = new uploading();
                        uploading.w1 = this;
                        uu.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        uu.Show();
                        uu.progressBar.Maximum = ff;
                        this.Visibility = Visibility.Hidden;
                        if (!bgWorker.IsBusy)
                        {
                            string[] strings = { directory, filename };
                            bgWorker.RunWorkerAsync(strings);
                        }
                    }
                    else
                    {
                        MessageBox.Show(main_not_exceed);
                        this.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    MessageBox.Show(main_please_select);
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show(main_upload_error + " " + ee.Message);
                this.Visibility = Visibility.Visible;
            }
        }

       /// <summary>
       /// Same steps as Processlist_MouseDoubleClick, started from a button instead of a double
       /// click.
       /// </summary>
       private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            int id = Processlist.SelectedIndex;
            try
            {
                if (id >= 0)
                {
                    IList i = Processlist.SelectedItems;
                    string ttt = i[0].ToString();

                    //processID = 17716, processName = AcroRd32, directory = C:\Program Files (x86)\Adobe\Reader 9.0\Reader\AcroRd32.exe}
                    string[] tt = ttt.Split('=');

                    string directory = tt[3].TrimEnd().Replace("}", "").Trim();
                    Console.WriteLine(">>>>>>>>>>>>>" + directory);
                    string[] tt2 = directory.Split('\\');
                    string filename = tt2[tt2.Length - 1];
                    f_name = filename;

                    long ff = getLength(directory);
                    if (ff < 31457280L)
                    {
                        uu = new uploading();
                        uploading.w1 = this;
                        uu.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        uu.Show();
                        uu.progressBar.Maximum = ff;
                        this.Visibility = Visibility.Hidden;
                        if (!bgWorker.IsBusy)
                        {
                            string[] strings = { directory, filename };
                            bgWorker.RunWorkerAsync(strings);
                        }
                    }
                    else
                    {
                        MessageBox.Show(main_not_exceed);
                        this.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    MessageBox.Show(main_please_select);
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show(main_upload_error + " " + ee.Message);
                this.Visibility = Visibility.Visible;
            }

        }
        /// <summary>
        /// Posts the parameters as a form in UTF-8, "key=value" pairs joined with '&amp;', values
        /// unescaped, and returns the response body. With null or empty parameters no body is
        /// written. On any failure it shows a message and returns what was read so far, normally
        /// "".
        /// </summary>
        public string CreatePostHttpResponse(string url, IDictionary<string, string> parameters)
        {
            string sResult = "";
            try
            {
                System.GC.Collect();

                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // Timeout is in milliseconds: 360000 is six minutes for the request.
                request.Timeout = 360000;
                request.KeepAlive = false;
                // Without this the request would send an Expect: 100-continue header and wait for
                // the server's go-ahead before sending the body.
                request.ServicePoint.Expect100Continue = false;
                // This limit applies to service points created after it is set; MyUploader sets it
                // to 1000 on its own calls.
                ServicePointManager.DefaultConnectionLimit = 50;
                if (parameters != null && parameters.Count != 0)
                {
                    var buffer = new StringBuilder();
                    bool first = true;
                    // With getsidDictionary holding filename=a.exe and b=5, the body becomes
                    // filename=a.exe&b=5, in the dictionary's enumeration order.
                    foreach (string key in parameters.Keys)
                    {
                        if (!first)
                        {
                            buffer.AppendFormat("&{0}={1}", key, parameters[key]);
                        }
                        else
                        {
                            buffer.AppendFormat("{0}={1}", key, parameters[key]);
                            first = false;
                        }
                    }
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(buffer.ToString());
                    Console.WriteLine(data);
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                // Non-success HTTP status codes make GetResponse throw, so they end in the catch
                // with an empty result. Callers parse that "" as JSON, which yields null and makes
                // their next indexing throw into their own catch blocks.
                var webResponse = request.GetResponse() as HttpWebResponse;
                Stream receiveStream = webResponse.GetResponseStream();
                // Disposing the reader closes the response stream, on an error too.
                using (StreamReader sr = new StreamReader(receiveStream, System.Text.Encoding.UTF8))
                {
                    sResult = sr.ReadToEnd();
                }

                if (webResponse != null)
                {
                    webResponse.Close();
                }
                if (request != null)
                {
                    request.Abort();
                }

                return sResult;
            }
            catch (Exception ee)
            {
                MessageBox.Show("CreatePostHttpResponse error " + ee.Message);
                return sResult;
            }
        }
       
        #region
        
        /// <summary>
        /// Streams the file as one multipart/form-data part named "file" to strUrl and reports
        /// progress through the BackgroundWorker passed as sender. It returns the response body. On
        /// failure it shows a message and returns ""; when cancelled it returns "" with args.Cancel
        /// set.
        /// </summary>
        public static string MyUploader(string strFileToUpload, string strUrl, object sender, DoWorkEventArgs args)
        {
            string sResult = "";
            try
            {
                BackgroundWorker worker = sender as BackgroundWorker;
            ServicePointManager.DefaultConnectionLimit = 1000;
            string paramName = "file";
            Uri uri = new Uri(strUrl);
            // The boundary is ten dashes followed by the current tick count in hex, so it differs
            // per call; getLength builds its own boundary the same way to size the body.
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            // The footer is CRLF, "--", the boundary and CRLF; with a 25-character boundary it is
            // 31 bytes.
            byte[] footerbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            // build HTTP request for file upload
            StringBuilder sb = new StringBuilder();
            sb.Append("--");
            sb.Append(boundary);
            sb.Append("\r\n");
            sb.Append("Content-Disposition: form-data; name=\"");
            sb.Append(paramName);
            sb.Append("\"; filename=\"");
            sb.Append(Path.GetFileName(strFileToUpload));
            sb.Append("\"");
            sb.Append("\r\n");
            sb.Append("Content-Type: ");
            sb.Append("application/octet-stream");
            sb.Append("\r\n");
            sb.Append("\r\n");
                string strPostData = sb.ToString();
            byte[] postdata = System.Text.Encoding.UTF8.GetBytes(strPostData);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
            // The content type carries the boundary so the server can find where the part starts
            // and ends.
            webRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webRequest.Method = "POST";
            webRequest.Timeout = 1200000;
            webRequest.KeepAlive = false;
            webRequest.AllowWriteStreamBuffering = false;//直接post，200m的话要开1090多m
            // file to upload
            FileStream fileStream = new FileStream(strFileToUpload, FileMode.Open,FileAccess.Read);
            // With write buffering off, ContentLength must be set before GetRequestStream, and
            // header, file and footer must add up to it exactly.
            long length = postdata.Length + fileStream.Length + footerbytes.Length;
            int bufferLength = 1096000;//每次发送1MB
            webRequest.ContentLength = length;
                Console.WriteLine("..." + length);
            // With buffering off, bytes written to this stream go out as they are written instead
            // of being held in memory.
            Stream requestStream = webRequest.GetRequestStream();
            // write form data
            requestStream.Write(postdata, 0, postdata.Length);
            // write file
            byte[] buffer = new Byte[(int)(Math.Min(bufferLength, fileStream.Length))];
            int bytesRead = 0;
            int ii = 0;
            // Each pass reads up to 1096000 bytes, writes them, checks for cancellation, reports
            // the running count and sleeps 500 ms. A 2,500,000-byte file goes in chunks of
            // 1096000, 1096000 and 308000, with reports of 1096000, 2192000 and 2500000 and at
            // least 1.5 s of sleeping.
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                ii += bytesRead;
                total = ii;
                requestStream.Write(buffer, 0, bytesRead);
                // Cancellation is seen only after a whole chunk has been written, so
                // btnCancel_Click takes effect at the next chunk boundary.
                if (worker.CancellationPending)
                {
                    fileStream.Close();
                    // The body is short of ContentLength, so the request is aborted: closing its
                    // stream would throw, and no footer or response follows.
                    webRequest.Abort();
                    args.Cancel = true;
                    return sResult;
                }
                // ReportProgress carries the byte count where a percentage is usual, and
                // ProgressChanged_Handler puts it straight into the bar value.
                worker.ReportProgress(ii);
                Thread.Sleep(500);
            }
            fileStream.Close();
            // The footer closes the single part; only after it does the written body reach
            // ContentLength.
            requestStream.Write(footerbytes, 0, footerbytes.Length);
            // let's see the response
            WebResponse webResponse = webRequest.GetResponse();
            Stream s = webResponse.GetResponseStream();
            StreamReader sr = new StreamReader(s);
                
            sResult = sr.ReadToEnd();

            fileStream.Close();
            requestStream.Close();
            s.Close();
            sr.Close();
            return sResult;
        }
            catch (Exception ee)
            {
                MessageBox.Show("MyUploader error " + ee.Message);
                return sResult;
            }
        }
        /// <summary>
        /// Runs on the UI thread. ProgressPercentage holds the file bytes sent so far, measured
        /// against a maximum set to the whole body length.
        /// </summary>
        private void ProgressChanged_Handler(object sender, ProgressChangedEventArgs args)
        {
            uu.progressBar.Value = args.ProgressPercentage;
            Console.WriteLine(args);
        }


        /// <summary>
        /// Runs on the worker thread: it unpacks the {path, name} array, uploads the file and
        /// leaves the reply in result for the completion handler.
        /// </summary>
        private void DoWork_Handler(object sender, DoWorkEventArgs args)
        {
            string sResult = "";
            try
            {               
                // The upload goes to api_host, and the JSON status of its reply decides the next
                // step in RunWorkerCompleted_Handler.
                string uploadUrl = api_host + "/api_file_upload/up/up.php?partner=PARTNER_ID&key=API_KEY";
                string fp = "";
                string fn = "";
                // Without an argument fp stays "". Opening that path then fails inside MyUploader,
                // which returns "".
                if (args.Argument != null)
                {
                    string[] str = (string[])args.Argument;
                    fp = str[0];
                    fn = str[1];

                }
                sResult = MyUploader(fp, uploadUrl, sender, args);
                Console.WriteLine("-------" + sResult);
                result = sResult;
            }
            catch (Exception ee)
            {
                MessageBox.Show("DoWork_Handler error " + ee.Message);
            }
        }
        private delegate void UpdateUIDelegate();
        /// <summary>
        /// Runs on the UI thread after the upload ends and drives the rest of the chain from the
        /// upload reply. Status 201 opens an existing result page. Status 200 requests a scan id,
        /// notifies, starts the scan and then the polling worker. Any other status shows an error.
        /// </summary>
        private void RunWorkerCompleted_Handler(object sender, RunWorkerCompletedEventArgs args)
        {
            Console.WriteLine("fffffffffffffff-----"+result);
            
            try
            {
                uu.progressBar.Value = 0;
                if (args.Cancelled)
                {
                    MessageBox.Show(main_tasks_cancel, "message");
                }
                else
                {
                    if (uu != null)
                    {
                        // close_flag is 1 only while this Close call runs and goes back to 0 right
                        // after it.
                        uploading.close_flag = 1;
                        uu.Close();
                        uploading.close_flag = 0;
                    }
                    // An empty result means MyUploader failed or returned nothing; an empty f_name
                    // means no upload was started through the selection handlers.
                    if (result != "" && f_name != "")
                    {
                        // A reply that is not a JSON object makes this parse or cast throw, which
                        // ends in the catch below.
                        JObject joo = (JObject)JsonConvert.DeserializeObject(result);
                        // ToString of a JSON value gives "201" both for the number 201 and for the
                        // string "201".
                        string status = joo["status"].ToString();
                        Console.WriteLine("ddddf-----" + status);
                        // Status 201 means the service answers at once with a sid for a page to
                        // open.
                        if (status.Equals("201"))
                        {
                            this.Visibility = Visibility.Visible;
                            string sid = joo["sid"].ToString();
                            int work_id =(int)joo["work_id"];//查找
                            int history_flag = (int)joo["history_flag"];//查找 
                            // Example: work_id 12 and history_flag 10 open
                            // report_host/language/en/report/<sid>, while work_id 10 and
                            // history_flag 10 open report_host/language/en/<sid>.
                            if (work_id > history_flag)//异步扫
                            {
                                // Process.Start with an http address opens it in the default
                                // browser.
                                System.Diagnostics.Process.Start(report_host + "/language/" + _currentLang + "/report/" + sid);//进入扫描报告页面
                            }
                            else//查询
                            {
                                System.Diagnostics.Process.Start(report_host + "/language/" + _currentLang + "/" + sid);//进入历史页面
                            }
                        }
                        else if (status.Equals("200"))
                        {
                            // Status 200 leads to three form POSTs in a fixed order: scan id,
                            // notify, scan start. Each one needs status 200 in its JSON reply
                            // before the next is sent.
                            Dictionary<string, string> getsidDictionary = new Dictionary<string, string>();
                            getsidDictionary.Add("filename", f_name);
                            getsidDictionary.Add("b", "5");
                            // Encoded only after the raw name went into getsidDictionary. The body
                            // therefore carries the plain name and the query string the
                            // URL-encoded one; for example "a b.exe" becomes "a+b.exe" in the URL.
                            f_name = HttpUtility.UrlEncode(f_name,Encoding.UTF8);
                            string result_getsid = CreatePostHttpResponse(client_host + "/scanapi/external_autoscan_api.php?filename=" + f_name, getsidDictionary);
                            Console.WriteLine(client_host + "/scanapi/external_autoscan_api.php?filename=" + f_name);
                            // An empty reply from CreatePostHttpResponse deserializes to null, so
                            // the next line throws and the catch below shows the main window
                            // again.
                            JObject joo_getsid = (JObject)JsonConvert.DeserializeObject(result_getsid);
                            string status_getsid = joo_getsid["status"].ToString();
                            if (status_getsid.Equals("200"))
                            {
                                string sid_g = joo_getsid["sid"].ToString();
                                Dictionary<string, string> notifyDictionary = new Dictionary<string, string>();
                                // The notify request sends no form body, since its dictionary is
                                // empty.
                                string res_notify = CreatePostHttpResponse(www_host + "/index.php?ctl=scanapi&sid=" + sid_g, notifyDictionary);
                                JObject joo_notify = (JObject)JsonConvert.DeserializeObject(res_notify);
                                string status_notify = joo_notify["status"].ToString();
                                if (status_notify.Equals("200"))
                                {
                                    // progressForm.sid must be set before bgWorker_scan starts,
                                    // because every polling address is built from it.
                                    progressForm.sid = sid_g;
                                    // This process-wide setting affects service points created
                                    // after it; CreatePostHttpResponse also turns it off for each
                                    // request.
                                    System.Net.ServicePointManager.Expect100Continue = false;
                                    Dictionary<string, string> stbDictionary = new Dictionary<string, string>();
                                    Console.WriteLine("begin progressbar.................");
                                    string result_stb = CreatePostHttpResponse(client_host + "/scanapi/scanbypython_test.php?sid=" + sid_g, stbDictionary);
                                    JObject joo_stb = (JObject)JsonConvert.DeserializeObject(result_stb);
                                    string status_stb = joo_stb["status"].ToString();
                                    if (status_stb.Equals("200"))
                                    {
                                        if (uu != null)
                                        {
                                            uploading.close_flag = 1;
                                            uu.Close();
                                            uploading.close_flag = 0;
                                        }
                                        // Polling starts only if the scan worker is idle, and the
                                        // main window stays hidden until polling ends.
                                        if (!bgWorker_scan.IsBusy)
                                        {
                                            bgWorker_scan.RunWorkerAsync();
                                        }

                                    }
                                    else
                                    {
                                        MessageBox.Show(main_scan_error + " " + status_stb);
                                        this.Visibility = Visibility.Visible;
                                    }
                                }
                                else//notify
                                {
                                    MessageBox.Show(main_scan_error + " " + status_notify);
                                    this.Visibility = Visibility.Visible;
                                }
                            }
                            else//getsid
                            {
                                // Codes 401 to 408 each show their own message followed by the
                                // code. Any other code shows nothing but still brings back the
                                // main window.
                                if (status_getsid == "401")
                                {
                                    MessageBox.Show(main_error401 + " " + status_getsid);
                                }
                                else if (status_getsid == "402")
                                {
                                    MessageBox.Show(main_error402 + " " + status_getsid);
                                }
                                else if (status_getsid == "403")
                                {
                                    MessageBox.Show(main_error403 + " " + status_getsid);
                                }
                                else if (status_getsid == "404")
                                {
                                    MessageBox.Show(main_error404 + " " + status_getsid);
                                }
                                else if (status_getsid == "405")
                                {
                                    MessageBox.Show(main_error405 + " " + status_getsid);
                                }
                                else if (status_getsid == "406")
                                {
                                    MessageBox.Show(main_error406 + " " + status_getsid);
                                }
                                else if (status_getsid == "407")
                                {
                                    MessageBox.Show(main_error407 + " " + status_getsid);
                                }
                                else if (status_getsid == "408")
                                {
                                    MessageBox.Show(main_error408 + " " + status_getsid);
                                }
                                this.Visibility = Visibility.Visible;
                            }
                        }
                        else //uploaderresult--
                        {
                            // Any upload status other than 200 or 201 ends here.
                            MessageBox.Show(main_scan_error + " " + status);
                            this.Visibility = Visibility.Visible;
                        }
                        // These are cleared only when the reply was handled without an exception;
                        // the catch path leaves both values set.
                        result = "";
                        f_name = "";
                    }
                    else
                    {
                        // The upload failed and MyUploader showed why.
                        this.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show("RunWorkerCompleted_Handler error " + ee.Message);
                this.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs on the UI thread. The value is the finished count reported by DoWork_Scan_Handler,
        /// measured against a maximum of totalCount.
        /// </summary>
        private void ProgressChanged_Scan_Handler(object sender, ProgressChangedEventArgs args)
        {
            pp.progressBar1.Value = args.ProgressPercentage;
            Console.WriteLine(args);
        }
        /// <summary>
        /// Runs on the scan worker thread. It shows progressForm, waits 2 s and asks once for the
        /// total count. It then polls the finished count about once a second, up to 200 times,
        /// before opening the report and restoring the main window.
        /// </summary>
        private void DoWork_Scan_Handler(object sender, DoWorkEventArgs args)
        {
            try
            {
                BackgroundWorker worker_scan = sender as BackgroundWorker;
                Console.WriteLine("jindutiao>>>>>>>>>>>>>");
                process_flag = 1;   
                
                // Invoke runs the block on the UI thread and waits for it, so pp exists before
                // polling touches it.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    pp = new progressForm();
                    pp.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    progressForm.w1 = this;
                    // progressForm receives this worker through a static field before it is shown.
                    progressForm.bgWorker_scan = worker_scan;
                    pp.Show();
                }));
                // The first total poll comes 2 s after the progress window opens.
                Thread.Sleep(2000);
                var parameters = new System.Collections.Generic.Dictionary<string, string>();
                // Every poll sends the form body a=4, while sid and flag travel in the query
                // string.
                parameters.Add("a", "4");               
                // Both branches inside end in return, so this body runs once.
                while (true)
                {
                    string result_st = CreatePostHttpResponse(api_host + "/api_file_upload/scanapi_getpgvalue.php?sid=" + progressForm.sid + "&flag=total", parameters);
                    JObject jpo = (JObject)JsonConvert.DeserializeObject(result_st);
                    Console.WriteLine("UpdateUI   ----  " + result_st);
                    string status = jpo["status"].ToString();
                    if (status.Equals("200"))
                    {
                        // The (int) conversion throws if value is missing or not a number, and the
                        // catch then shows the exception.
                        int totalCount = (int)jpo["value"];
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            pp.progressBar1.Maximum = totalCount;
                        }));
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            pp.progressBar1.Value = 0;
                        }));
                        // The upload byte counter is reset now that the upload is over.
                        total = 0;
                        // 200 polls about a second apart bound the wait to a little over 200 s
                        // plus request time. If they run out without a match, no report is opened,
                        // but the window is still restored.
                        for (int ii = 0; ii < 200; ii++)
                        {
                            string result_ss = CreatePostHttpResponse(api_host + "/api_file_upload/scanapi_getpgvalue.php?sid=" + progressForm.sid + "&flag=finish", parameters);
                            Console.WriteLine("process_flag="+process_flag+" sid ="+progressForm.sid+ "  for  " + result_ss);
                            JObject jpo2 = (JObject)JsonConvert.DeserializeObject(result_ss);
                            string status2 = jpo2["status"].ToString();
                            if (status2.Equals("200"))
                            {
                                int value=(int)jpo2["value"];
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    // Example: 37 finished of 150 gives (int)(0.2466 × 100) = 24%;
                                    // the fraction is truncated, not rounded.
                                    pp.percent.Content = (int)((double)value / totalCount * 100) + "%";
                                }));
                                // value == totalCount is tested before totalCount == 0, so a total of 0
                                // with 0 finished still opens the report.
                                if (value == totalCount)
                                {
                                    Process.Start(report_host + "/language/" + _currentLang + "/report/" + progressForm.sid);//进入扫描报告页面
                                    break;
                                }
                                else
                                {
                                    // After the label update, polling stops on a zero total, then
                                    // on a zero process_flag, then on a cancel request, checked in
                                    // that order.
                                    if (totalCount == 0)
                                    {
                                        
                                        break;
                                    }
                                    if (process_flag == 0)
                                    {
                                       
                                        break;
                                    }
                                    if (worker_scan.CancellationPending)
                                    {
                                       

                                        args.Cancel = true;
                                        break;
                                    }
                                    // Progress is reported only while the scan is unfinished; a
                                    // finished scan breaks out before reporting.
                                    worker_scan.ReportProgress(value);
                                    
                                    
                                }
                            }
                            else
                            {
                                // The first 11 failed polls (ii 0 to 10) are retried after the
                                // usual second. From ii 11 on, a failed poll shows an error and
                                // stops polling.
                                if (ii > 10)
                                {
                                    MessageBox.Show("Scan error "+main_scan_error);
                                    break;
                                }
                            }
                            Thread.Sleep(1000);
                        }
                        // Reset for the next scan, however the loop ended.
                        process_flag = 1;
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.Visibility = Visibility.Visible;
                        }));
                        if (pp != null)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                pp.Close();
                            }));
                        }
                        return;
                    }
                    else
                    {
                        // A non-200 total ends the scan at once, and pp is closed with close_flag
                        // held at 1, the same way uu is closed in RunWorkerCompleted_Handler.
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.Visibility = Visibility.Visible;
                        }));
                        if (pp != null)
                        {

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                progressForm.close_flag = 1;
                                pp.Close();
                                progressForm.close_flag = 0;
                            }));
                        }
                        return;

                    }
                }

            }
            catch (Exception ee)
            {
                // Shows the whole exception text, stack trace included, not just its message.
                MessageBox.Show("UpdateUI error " + ee);
            }
        }
        /// <summary>
        /// Runs on the UI thread, so the Dispatcher.Invoke calls here run their blocks directly.
        /// DoWork_Scan_Handler closes pp on both of its return paths before this runs.
        /// </summary>
        private void RunWorkerCompleted_Scan_Handler(object sender, RunWorkerCompletedEventArgs args)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    pp.progressBar1.Value = 0;
                }));
                if (args.Cancelled)
                {
                    MessageBox.Show(main_tasks_cancel, "message");
                }
                else
                {
                    if (pp != null)
                    {

                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            pp.Close();
                        }));
                    }
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show("RunWorkerCompleted_Handler error " + ee.Message);                
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.Visibility = Visibility.Visible;
                }));
            }
        }

        /// <summary>
        /// Asks the upload worker to stop; MyUploader sees the request after its current chunk has
        /// been written.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            bgWorker.CancelAsync();
        }
        /// <summary>
        /// Computes the exact multipart body length MyUploader will send for this path: header
        /// bytes plus file bytes plus footer bytes. With a 25-character boundary and the name
        /// a.exe, the header is 134 bytes and the footer 31, so a 1000-byte file gives 1165. It
        /// returns 0 after a message when the file can't be opened.
        /// </summary>
        public static long getLength(string path)
        {
            long length = 0;
            try
            {
                string paramName = "file";
                string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                byte[] footerbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                // build HTTP request for file upload
                StringBuilder sb = new StringBuilder();
                sb.Append("--");
                sb.Append(boundary);
                sb.Append("\r\n");
                sb.Append("Content-Disposition: form-data; name=\"");
                sb.Append(paramName);
                sb.Append("\"; filename=\"");
                sb.Append(Path.GetFileName(path));
                sb.Append("\"");
                sb.Append("\r\n");
                sb.Append("Content-Type: ");
                sb.Append("application/octet-stream");
                sb.Append("\r\n");
                sb.Append("\r\n");

                string strPostData = sb.ToString();
                byte[] postdata = System.Text.Encoding.UTF8.GetBytes(strPostData);
                // file to upload
                using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // The stream is opened only to read its length, and the using block closes it
                    // at once.
                    length = postdata.Length + fileStream.Length + footerbytes.Length;
                }
                return length;
            }
            catch(Exception ee)
            {
                MessageBox.Show("getLength error "+ee.Message);
                return length;
            }
        }
        /// <summary>
        /// Stores the chosen code and points the Lang XmlDataProvider at
        /// Languages/&lt;code&gt;.xml. It then copies that file's message strings into the static
        /// fields and refreshes the bindings.
        /// </summary>
        private void Combotype_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
            // SelectedValue is the Value of the chosen CategoryInfo, such as "pt-br".
            _currentLang = combotype.SelectedValue.ToString();
            Console.WriteLine(_currentLang);
             XmlDataProvider XDP = this.TryFindResource("Lang") as XmlDataProvider;
             // Without the Lang resource only _currentLang changes, and the report addresses still
             // use it.
             if (XDP == null) return;

            // Each branch maps a code to the file of the same name, and every one of the 18 codes
            // in the list has a branch.
            if (_currentLang == "zh-cn")
            {
                XDP.Source = new Uri("Languages/zh-cn.xml", UriKind.Relative);

            }
            else if (_currentLang == "en")
            {
                XDP.Source = new Uri("Languages/en.xml", UriKind.Relative);

            }
            else if (_currentLang == "cs")
            {
                XDP.Source = new Uri("Languages/cs.xml", UriKind.Relative);

            }
            else if (_currentLang == "de")
            {
                XDP.Source = new Uri("Languages/de.xml", UriKind.Relative);

            }
            else if (_currentLang == "es-ar")
            {
                XDP.Source = new Uri("Languages/es-ar.xml", UriKind.Relative);

            }
            else if (_currentLang == "fr")
            {
                XDP.Source = new Uri("Languages/fr.xml", UriKind.Relative);

            }
            else if (_currentLang == "it")
            {
                XDP.Source = new Uri("Languages/it.xml", UriKind.Relative);

            }
            else if (_currentLang == "ja")
            {
                XDP.Source = new Uri("Languages/ja.xml", UriKind.Relative);

            }
            else if (_currentLang == "ko")
            {
                XDP.Source = new Uri("Languages/ko.xml", UriKind.Relative);

            }
            else if (_currentLang == "nl")
            {
                XDP.Source = new Uri("Languages/nl.xml", UriKind.Relative);

            }
            else if (_currentLang == "pl")
            {
                XDP.Source = new Uri("Languages/pl.xml", UriKind.Relative);

            }
            else if (_currentLang == "pt-br")
            {
                XDP.Source = new Uri("Languages/pt-br.xml", UriKind.Relative);

            }
            else if (_currentLang == "ro")
            {
                XDP.Source = new Uri("Languages/ro.xml", UriKind.Relative);

            }
            else if (_currentLang == "ru")
            {
                XDP.Source = new Uri("Languages/ru.xml", UriKind.Relative);

            }
            else if (_currentLang == "th")
            {
                XDP.Source = new Uri("Languages/th.xml", UriKind.Relative);

            }
            else if (_currentLang == "tr")
            {
                XDP.Source = new Uri("Languages/tr.xml", UriKind.Relative);

            }
            else if (_currentLang == "uk")
            {
                XDP.Source = new Uri("Languages/uk.xml", UriKind.Relative);

            }
            else if (_currentLang == "zh-tw")
            {
                XDP.Source = new Uri("Languages/zh-tw.xml", UriKind.Relative);

            }
            // Messages shown from code come from the static fields, not from bindings, so they are
            // copied here as well as refreshed.
            MainWindow.setMessageValue(XDP);
            // Refresh reloads the provider so XAML bindings on Lang show the new file.
            XDP.Refresh();
        }
        /// <summary>
        /// Walks every resource element at any depth and copies its text into the static field
        /// named by its name attribute. Names with no matching field are ignored, fields with no
        /// element keep their last value, and for a repeated name the last element wins.
        /// </summary>
        public static void setMessageValue(XmlDataProvider provider)
        {
            XmlNodeList xnl = provider.Document.SelectNodes("//resource");
            foreach (XmlNode xmlNode in xnl)
            {
                string resourceName = ((XmlElement)xmlNode).GetAttribute("name");
                if (resourceName == "main_do_you")
                {
                    main_do_you = xmlNode.InnerText;
                }
                if (resourceName == "main_not_exceed")
                {
                    main_not_exceed = xmlNode.InnerText;
                }

                if (resourceName == "main_upload_error")
                {
                    main_upload_error = xmlNode.InnerText;
                }
                if (resourceName == "main_please_select")
                {
                    main_please_select = xmlNode.InnerText;
                }
                if (resourceName == "main_tasks_cancel")
                {
                    main_tasks_cancel = xmlNode.InnerText;
                }

                if (resourceName == "main_scan_error")
                {
                    main_scan_error = xmlNode.InnerText;
                }
                if (resourceName == "main_error401")
                {
                    main_error401 = xmlNode.InnerText;
                }
                if (resourceName == "main_error402")
                {
                    main_error402 = xmlNode.InnerText;
                }
                if (resourceName == "main_error403")
                {
                    main_error403 = xmlNode.InnerText;
                }
                if (resourceName == "main_error404")
                {
                    main_error404 = xmlNode.InnerText;
                }
                if (resourceName == "main_error405")
                {
                    main_error405 = xmlNode.InnerText;
                }
                if (resourceName == "main_error406")
                {
                    main_error406 = xmlNode.InnerText;
                }
                if (resourceName == "main_error407")
                {
                    main_error407 = xmlNode.InnerText;
                }
                if (resourceName == "main_error408")
                {
                    main_error408 = xmlNode.InnerText;
                }


            }
        }
        /// <summary>
        /// Handles Closing: closing the main window ends the application, upload and scan windows
        /// included. Hiding it, as the upload paths do, does not trigger this.
        /// </summary>
        private void main_close(object o, System.ComponentModel.CancelEventArgs e)
{

    System.Windows.Application.Current.Shutdown();
}
        #endregion
    }
}
