/*
 * Runs a step-by-step firmware flashing wizard. The user enters a code, unplugs and replugs a
 * board, and the view model detects the serial port that newly appears, downloads a firmware file
 * and runs avrdude on it. The private wizardSM value is the shared state: buttons call
 * ChangeStateMachine or RestartStateMachine, and every step change ends in ProcessStateMachine,
 * which sets the bound labels, image and button visibilities for the current step. ConnectUSB
 * keeps rechecking ports until a board port appears, then passes through Waiting to UploadStart,
 * and the avrdude exit handler chooses between retry, success and the error page.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

using Microsoft.Win32;
using DorriRa.Models;
using DorriRa.Properties;
using DorriRa.Views;
using Timer = System.Timers.Timer;

namespace DorriRa.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// While true, the CodeVisibility setter forces the code field hidden, whatever value is
        /// assigned.
        /// </summary>
        private bool HIDE_CODE_VISIBILITY = false;
        /// <summary>
        /// The avrdude process of the current upload attempt. The output handlers and the watchdog
        /// timer use it to kill that run, and FwUpdateStart disposes it before starting the next
        /// one.
        /// </summary>
        private Process process;
        /// <summary>
        /// Watchdog for a running avrdude. It is created in FwUpdateStart and stopped and cleared
        /// in Process_Exited.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Path of the downloaded firmware file. It is null when the download fails, and it is set
        /// back to null once Process_Exited has deleted the file.
        /// </summary>
        private string TempFileName;
        private ILog log = LogManager.GetLogger(typeof(App));

        /// <summary>
        /// Steps in the order that Next walks them. ChangeStateMachine moves with ++ and -- on the
        /// underlying value, so reordering the members changes the flow.
        /// </summary>
        private enum WizardSM
        {
            DisconnectUSB,
            ConnectUSB,
            Waiting,
            UploadStart,
            UploadFinished,
            UploadError,
        }

        private string _softwareTitle;
        public string SoftwareTitle
        {
            get { return _softwareTitle; }
            set { SetValue(ref _softwareTitle, value); }
        }

        private string SelectedPortName = string.Empty;
        private bool _appLoading = true;
        public bool AppLoading
        {
            get { return _appLoading; }
            set
            {
                // Keeps the spinner in step with the flag: true shows it, and false hides it while
                // keeping its layout space.
                SetValue(ref _appLoading, value);
                if (value)
                    SpinnerVisibility = Visibility.Visible;
                else
                    SpinnerVisibility = Visibility.Hidden;
            }
        }

        private Visibility _spinnerVisibility;
        public Visibility SpinnerVisibility
        {
            get { return _spinnerVisibility; }
            set { SetValue(ref _spinnerVisibility, value); }
        }

        /// <summary>
        /// Registry-listed serial ports for each board family, refilled by RefreshPortNames
        /// whenever a new port is seen.
        /// </summary>
        private List<string> Sa1Ports = new List<string>();
        private List<string> Sa2Ports = new List<string>();
        private List<string> portNames;
        public List<string> PortNames
        {
            get { return portNames; }
            set { SetValue(ref portNames, value); }
        }

        /// <summary>
        /// Ports present when the user left DisconnectUSB with Next. RefreshPortNames treats any
        /// port missing from this list as newly plugged in.
        /// </summary>
        private List<string> _oldPortNames;
        public List<string> OldPortNames
        {
            get { return _oldPortNames; }
            set { SetValue(ref _oldPortNames, value); }
        }

        /// <summary>
        /// True only when the newly detected port is among Sa2Ports. It chooses the SA2 download in
        /// FwUpdateStart.
        /// </summary>
        private bool lastHwIsSa2;
        public bool LastHwIsSa2
        {
            get { return lastHwIsSa2; }
            set { SetValue(ref lastHwIsSa2, value); }
        }

        private String _portListStr = "";
        public String PortListStr
        {
            get { return _portListStr; }
            set { SetValue(ref _portListStr, value); }
        }

        private string mainLabel;
        public string MainLabel
        {
            get { return mainLabel; }
            set { SetValue(ref mainLabel, value); }
        }

        private string _imageDescription;
        public string ImageDescription
        {
            get { return _imageDescription; }
            set { SetValue(ref _imageDescription, value); }
        }

        private string _mainImage = "";
        public string MainImage
        {
            get { return _mainImage; }
            set { SetValue(ref _mainImage, value); }
        }

        private string _codeValue = "";
        public string CodeValue
        {
            get { return _codeValue; }
            set { SetValue(ref _codeValue, value); }
        }

        private string _insertCodeHere = "";
        public string InsertCodeHere
        {
            get { return _insertCodeHere; }
            set { SetValue(ref _insertCodeHere, value); }
        }

        private Visibility _codeVisibility;
        public Visibility CodeVisibility
        {
            get { return _codeVisibility; }
            set {
                // The override runs before SetValue, so change notification reports the forced
                // value.
                if (HIDE_CODE_VISIBILITY)
                    value = Visibility.Hidden;

                SetValue(ref _codeVisibility, value);
            }
        }

        private Visibility _prevVisibility;
        public Visibility PrevVisibility
        {
            get { return _prevVisibility; }
            set { SetValue(ref _prevVisibility, value); }
        }

        private Visibility _nextVisibility;
        public Visibility NextVisibility
        {
            get { return _nextVisibility; }
            set { SetValue(ref _nextVisibility, value); }
        }

        private Visibility _restartVisibility;
        public Visibility RestartVisibility
        {
            get { return _restartVisibility; }
            set { SetValue(ref _restartVisibility, value); }
        }


        /// <summary>
        /// Current wizard step. It starts at DisconnectUSB and RestartStateMachine sets it back
        /// there.
        /// </summary>
        private WizardSM wizardSM = WizardSM.DisconnectUSB;
        /// <summary>
        /// Retries already spent on failed avrdude runs. With FwUploadMaxRetry at 3, a board gets a
        /// first run plus up to three retries, four runs in all, before the error page. Only
        /// RestartStateMachine resets it.
        /// </summary>
        private int FwUploadRetry = 0;
        private const int FwUploadMaxRetry = 3;

        public MainWindowViewModel()
        {
            SoftwareTitle  = DorriRa.Properties.Resources.Title   +
                             " - v" + Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() +
                             "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() ;

            portNames = new List<string>();
            AppLoading = false;
            // Draws the first page, DisconnectUSB, before the window is shown.
            ProcessStateMachine();

            DebugConsoleWriteLine("BrivaVik!", forceLog: true);


        }

        /// <summary>
        /// Writes to the console only; the overload below also sends the text to log4net when
        /// forceLog is true.
        /// </summary>
        private void DebugConsoleWriteLine(string s)
        {
            System.Console.WriteLine(s);
        }

        private void DebugConsoleWriteLine(string s, bool forceLog)
        {
            System.Console.WriteLine(s);
            if (forceLog)
                log.Debug(s);
        }

        public async void DownloadFileTest()
        {
            // async void, so the caller gets no completion signal and no exception from the
            // download.
            await BlobStorageHelper.Download();
        }

        /// <summary>
        /// Moves the wizard one step and redraws it. The empty-code check blocks every move: both
        /// directions, and also the automatic advances made from Waiting and RefreshPortNames. So
        /// no step can be entered while no firmware code has been typed.
        /// </summary>
        public void ChangeStateMachine(bool shouldIncrease)
        {
            // if user didn't provide fw code, show message box.
            if (CodeValue.Length <= 0)
            {
                ShowMessageBox(Properties.Resources.PleaseProvideFwCode);
                return;
            }

            if (shouldIncrease)
            {
                // Leaving DisconnectUSB records the ports present before the board is plugged in.
                // This is the baseline used in ConnectUSB to spot the new port.
                if (wizardSM == WizardSM.DisconnectUSB)
                    OldPortNames = SerialPort.GetPortNames().ToList();

                wizardSM++;
            }
            else
                wizardSM--;
            ProcessStateMachine();
        }

        public void RestartStateMachine()
        {
            // Clearing the retry count here gives a restarted wizard the full set of attempts
            // again.
            wizardSM = WizardSM.DisconnectUSB;
            FwUploadRetry = 0;
            ProcessStateMachine();
        }

        private void MessageBoxUploadError()
        {
            // Goes through the dispatcher because this can be reached from Process_Exited, which
            // runs off the UI thread. Invoke blocks that thread until the dialog closes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UploadErrorDialog uploadErrorDialog = new UploadErrorDialog();
                uploadErrorDialog.ShowDialog();
                // Only an OK answer sends the log file, together with whatever the user typed.
                if (uploadErrorDialog.ResultDialog) {
                    log.Debug("Uploading file to cloud...");
                    BlobStorageHelper.UploadLogFile(uploadErrorDialog.UserInput.Text);
                    
                }
            });
        }

        private void ShowMessageBox(string Message)
        {
            // Invoke waits until the user closes the dialog, so the caller resumes only
            // afterwards.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UserMassageDialog userMassageDialog = new UserMassageDialog(Message);
                userMassageDialog.ShowDialog();
            });
        }

        /// <summary>
        /// Redraws the page for wizardSM. The restart button is hidden first, and only the
        /// UploadError case shows it again. Some cases also start work: ConnectUSB polls ports,
        /// Waiting advances at once, UploadStart starts the download and flash, and UploadError
        /// opens the report dialog.
        /// </summary>
        private void ProcessStateMachine()
        {
            RestartVisibility = Visibility.Hidden;

            // do job on UI
            switch (wizardSM)
            {
                case WizardSM.DisconnectUSB:
                    AppLoading = false;
                    MainLabel = Properties.Resources.BeforeStarting;
                    ImageDescription = Properties.Resources.BeforeStartingDesc;
                    MainImage = "Assets/1_resize.png";
                    PrevVisibility = Visibility.Hidden;
                    NextVisibility = Visibility.Visible;
                    CodeVisibility = Visibility.Visible;
                    InsertCodeHere = DorriRa.Properties.Resources.InsertCodeText;
                    break;
                case WizardSM.ConnectUSB:
                    AppLoading = false;
                    MainLabel = Properties.Resources.ConnectUsbNow;
                    ImageDescription = Properties.Resources.ConnectUsbNowDesc;
                    MainImage = "Assets/2_resize.png";
                    PrevVisibility = Visibility.Visible;
                    NextVisibility = Visibility.Hidden;
                    // May advance the wizard to the upload before this case returns; the code
                    // field is still hidden afterwards.
                    RefreshPortNames();
                    CodeVisibility = Visibility.Hidden;
                    break;
                case WizardSM.Waiting:
                    // Turns the spinner on and moves straight to UploadStart. UploadStart does not
                    // touch AppLoading, so the spinner stays visible while flashing.
                    AppLoading = true;
                    ChangeStateMachine(true);
                    break;
                case WizardSM.UploadStart:
                    MainLabel = Properties.Resources.StartingFwUpgrade;
                    ImageDescription = Properties.Resources.StartingFwUpgradeDesc;
                    MainImage = "Assets/3_resize.png";
                    PrevVisibility = Visibility.Hidden;
                    NextVisibility = Visibility.Hidden;
                    // FwUpdateStart is async void, so this call returns at its first await while
                    // the download goes on.
                    FwUpdateStart(SelectedPortName, LastHwIsSa2);
                    break;
                case WizardSM.UploadFinished:
                    AppLoading = false;
                    MainLabel = Properties.Resources.Success;
                    // Appends the firmware version reported by BlobStorageHelper to the success
                    // text.
                    ImageDescription = Properties.Resources.SuccessDesc + " " + BlobStorageHelper.FwVersion() + "!";
                    MainImage = "Assets/4_resize.png";
                    PrevVisibility = Visibility.Hidden;
                    NextVisibility = Visibility.Hidden;
                    break;
                case WizardSM.UploadError:
                    AppLoading = false;
                    MainLabel = Properties.Resources.Error;
                    ImageDescription = Properties.Resources.ErrorDesc;
                    MainImage = "Assets/5_resize.png";
                    PrevVisibility = Visibility.Hidden;
                    NextVisibility = Visibility.Hidden;
                    RestartVisibility = Visibility.Visible;
                    MessageBoxUploadError();
                    break;
            }
        }

        
        /// <summary>
        /// Compares the current ports with OldPortNames. If a new port is also a registry-listed
        /// board port, it becomes SelectedPortName and the wizard advances to Waiting, which moves
        /// on to the upload. Otherwise another check is scheduled for 200 ms later.
        /// </summary>
        public void RefreshPortNames()
        {
            List<String> currentPorts = SerialPort.GetPortNames().ToList();

            List<String> newPortNames = new List<string>();
            String foundPortsStr = "";

            foreach (String port in currentPorts)
            {
                foundPortsStr += port + " ";
                // The loop breaks at the first unknown port, so newPortNames holds at most one
                // entry and the logged list stops at that port.
                if (!OldPortNames.Contains(port)) 
                {
                    newPortNames.Add(port);
                    break;
                }

            }

            DebugConsoleWriteLine("All Connected System COM Ports: " + foundPortsStr, forceLog: true);
            

            if (newPortNames.Count > 0)
            {
                DebugConsoleWriteLine("Detected some new Ports: ", forceLog: true);
                DebugConsoleWriteLine("");

                
                // Example: for 2A03 and 004E the pattern is ^VID_2A03.PID_004E, which matches a
                // device key such as VID_2A03&PID_004E.
                Sa1Ports = ComPortNames("2A03", "004E");
                Sa2Ports = ComPortNames("04D8", "EA45");

                PortNames = new List<String>( Sa1Ports );
                PortNames.AddRange( Sa2Ports );

                // Any other case keeps the default download, including a new port that only
                // appears in Sa1Ports.
                LastHwIsSa2 = false;
                if (Sa2Ports != null && Sa2Ports.Count > 0)
                {
                    if (Sa2Ports.Contains( newPortNames[0] ))
                    {
                        LastHwIsSa2 = true;
                    }
                }

                foundPortsStr = "";
                foreach (string port in PortNames)
                {
                    foundPortsStr += port + " ";
                }

                PortListStr = foundPortsStr;

                
                DebugConsoleWriteLine("Arduino Bootloader ports: " + PortListStr, forceLog: true);

                if (PortNames != null)
                {
                    // A new port that belongs to neither board list is not selected, so the wizard
                    // stays in ConnectUSB and polling continues.
                    for (int i = 0; i < PortNames.Count; i++)
                    {
                        if (newPortNames.Contains(PortNames[i]))
                        {
                            SelectedPortName = PortNames[i];
                            // Goes to Waiting, which in turn starts UploadStart; the return skips
                            // scheduling another poll.
                            ChangeStateMachine(true);
                            return;
                        }
                    }
                }



            }

            // Not awaited, so RefreshPortNames returns at once and the recheck runs about 200 ms
            // later.
            ProcessSmAfterDelay();
        }

        private bool smRefreshPending = false;
        private async Task ProcessSmAfterDelay()
        {
            // One poll chain at a time: a ConnectUSB entered again while a poll is pending (Previous
            // then Next) joins that poll, and the chain ends once the wizard has left ConnectUSB.
            if (smRefreshPending)
                return;
            smRefreshPending = true;
            // While the wizard stays on ConnectUSB, each pass schedules the next one, giving a
            // check roughly every 200 ms.
            await Task.Delay(200);
            smRefreshPending = false;
            if (wizardSM == WizardSM.ConnectUSB)
                ProcessStateMachine();
        }

        /// <summary>
        /// Walks HKLM\SYSTEM\CurrentControlSet\Enum three levels deep: enumerator keys, device keys
        /// whose name matches the pattern, then instance keys. From each instance it reads the
        /// PortName value under Device Parameters. The '.' in the pattern matches any one
        /// character, such as the '&amp;' between the IDs. Each matching instance adds one entry.
        /// </summary>
        private List<String> ComPortNames(String VID, String PID)
        {
                    
            var pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
            var _rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<String> comports = new List<string>();
            RegistryKey rk1 = Registry.LocalMachine;
            using RegistryKey rk2 = rk1.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            foreach (String s3 in rk2.GetSubKeyNames())
            {
                using RegistryKey rk3 = rk2.OpenSubKey(s3);
                foreach (String s in rk3.GetSubKeyNames())
                {
                    if (_rx.Match(s).Success)
                    {
                        using RegistryKey rk4 = rk3.OpenSubKey(s);
                        foreach (String s2 in rk4.GetSubKeyNames())
                        {
                            using RegistryKey rk5 = rk4.OpenSubKey(s2);
                            using RegistryKey rk6 = rk5.OpenSubKey("Device Parameters");
                            comports.Add((String)rk6.GetValue("PortName"));
                        }
                    }
                }
            }
            
            return comports;
        }


        /// <summary>
        /// Downloads the firmware for the entered code, or the default file when no code is given,
        /// using the SA2 variant when isSa2Hw is true. It then runs avrdude on usbPortName. Because
        /// it is async void, callers learn the outcome only through Process_Exited, which moves the
        /// wizard on.
        /// </summary>
        public async void FwUpdateStart(String usbPortName, bool isSa2Hw = false)
        {
            //  1. Download new firmware from Azure-cloud

            if (CodeValue.Length > 0)
            {

                if (isSa2Hw) 
                {
                    TempFileName = await BlobStorageHelper.DownloadSa2(CodeValue);
                } 
                else 
                {
                    TempFileName = await BlobStorageHelper.Download(CodeValue);
                }
                
            }
            else
            {
                if (isSa2Hw) 
                {
                    TempFileName = await BlobStorageHelper.DownloadSa2();
                } 
                else 
                {
                    TempFileName = await BlobStorageHelper.Download();
                }
            }


            // A null path means the download failed. The wizard jumps to UploadError without using
            // a retry.
            if (TempFileName == null)
            {
                MessageBox.Show(Properties.Resources.FileErrorDesc, Properties.Resources.Error, MessageBoxButton.OK);
                wizardSM = WizardSM.UploadError;
                ProcessStateMachine();
                return;
            }


            //  2. Process avrdude and upload firmware

            String avrDudeFileName = AppDomain.CurrentDomain.BaseDirectory + "\\avrdude\\avrdude.exe";

            // The previous attempt's avrdude has exited by now; release it before the next one.
            process?.Dispose();
            process = new System.Diagnostics.Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Minimized;
            startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(avrDudeFileName);
            startInfo.FileName = avrDudeFileName;
            // Example: for COM5 the port argument becomes \\.\COM5. avrdude erases the chip (-e),
            // talks stk500v2 to an atmega2560 at 115200 baud, and writes the file to flash as
            // Intel hex (:i).
            String processArguments = " -C .\\avrdude.conf -e -p atmega2560 -c stk500v2 -P \\\\.\\" + usbPortName+ " -b 115200 -Uflash:w:\"" + TempFileName + "\":i";
            startInfo.Arguments = processArguments;

            process.StartInfo = startInfo;
            // Needed for the Exited event to be raised.
            process.EnableRaisingEvents = true;

            process.StartInfo.CreateNoWindow = true;    // do not show nak window.
            // Redirecting stdout and stderr requires UseShellExecute to be false.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.OutputDataReceived += Process_OutputDataReceived;
            process.ErrorDataReceived += Process_ErrorDataReceived;

            process.Exited += Process_Exited;

            // An existing timer is only stopped here, not restarted; a new 15 s timer is created
            // and started only when none exists. Process_Exited clears the field, so each run that
            // follows an exit gets a new timer.
            if(timer!= null)
            {
                timer.Stop();
            }
            else
            {
                // System.Timers.Timer repeats by default, firing every 15 s on a thread-pool
                // thread until it is stopped.
                timer = new Timer(15000);
                timer.Elapsed += ProcessTimerExitCheck_TimerElapsed;
                timer.Start();
            }
            
            process.Start();

            

            // Asynchronous reading can only begin after Start. From then on the handlers receive
            // each stdout and stderr line.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Kills avrdude if it is still running when the timer fires. The kill raises Exited, and
        /// its exit code is handled there like that of any other run.
        /// </summary>
        private void ProcessTimerExitCheck_TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (process != null && !process.HasExited)
            {
                DebugConsoleWriteLine("***** KILLING PROCESS DUE TIMEOUT ******", forceLog: true);
                process.Kill();
            }
            
        }

        /// <summary>
        /// Runs when avrdude ends, whether normally or killed. It deletes the temp file and stops
        /// the watchdog, then picks the next step from the exit code: a non-zero code retries after
        /// a 1.5 s pause while retries remain and otherwise shows the error page, and zero shows
        /// the success page.
        /// </summary>
        private async void Process_Exited(object sender, EventArgs e)
        {
            Process senderAsProcess = sender as Process;

            DebugConsoleWriteLine(string.Format("Process exit code: {0}", senderAsProcess.ExitCode), forceLog: true);

            //  3. Delete file from user computer

            try 
            {
                // A failed delete is ignored and leaves TempFileName set; the finally block still
                // stops the timer.
                System.IO.File.Delete(TempFileName);
                DebugConsoleWriteLine("Temp file " + TempFileName + " deleted!");
                TempFileName = null;
            }
            catch(Exception) 
            {
            }
            finally
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                }
            }
            

            //  4. if Fail try again, else finish.

            if (senderAsProcess.ExitCode != 0)
            {
                // Example: FwUploadRetry is 2 and the run fails, so the count becomes 3 and
                // UploadStart runs again. If that run also fails, 3 is not below 3 and the wizard
                // goes to UploadError.
                if (FwUploadRetry < FwUploadMaxRetry)
                {
                    await Task.Delay(1500);
                    FwUploadRetry++;
                    wizardSM = WizardSM.UploadStart;
                    ProcessStateMachine();
                }
                else
                {
                    wizardSM = WizardSM.UploadError;
                    ProcessStateMachine();
                }
                    
            }
            else
            {
                wizardSM = WizardSM.UploadFinished;
                ProcessStateMachine();
            }

        }

        /// <summary>
        /// Logs each non-blank stdout line. A stk500v2_ReceiveMessage(): timeout line kills the run
        /// at once instead of waiting for the 15 s watchdog, which leads into Process_Exited.
        /// </summary>
        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data))
            {
                
                return;
            }

            DebugConsoleWriteLine("[PROCESS] => " + e.Data, forceLog: true);

            if(e.Data.Contains("stk500v2_ReceiveMessage(): timeout")
                && process != null && !process.HasExited)
            {
                DebugConsoleWriteLine("***** KILLING PROCESS DUE ERRORS ******", forceLog: true);
                process.Kill();
                return;
            }
                
        }


        /// <summary>
        /// Same handling as Process_OutputDataReceived, applied to stderr lines.
        /// </summary>
        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data))
            {

                return;
            }

            DebugConsoleWriteLine("[PROCESS] => " + e.Data, forceLog: true);

            if (e.Data.Contains("stk500v2_ReceiveMessage(): timeout")
                && process != null && !process.HasExited)
            {
                DebugConsoleWriteLine("***** KILLING PROCESS DUE ERRORS ******", forceLog: true);
                process.Kill();
                return;
            }


        }
    }
}
