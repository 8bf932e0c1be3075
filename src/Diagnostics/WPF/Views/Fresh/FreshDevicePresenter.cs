/*
 * Drives the diagnostics screen for a device with no known service hostname. OnLoad resets
 * results, creates an ungrouped collection view once, wires the Test command to Diagnose, and runs
 * ZeroConf discovery on a background task that stores any hostname found. Diagnose runs local ADS
 * and HMI checks unconditionally. It runs the RabbitMQ, NTP and updater checks only when Hostname
 * is non-empty, each through AddItem's skip-on-ERROR chaining. Progress is shown only by setting
 * CurrentTaskName, whose setter also toggles the progress visibility.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Data;
using Fenvovan.LORRERIX.Diagnostics.Testers;
using Fenvovan.LORRERIX.Diagnostics.WPF.DTO;
using Fenvovan.LORRERIX.Diagnostics.WPF.Debug;
using Fenvovan.LORRERIX.Installers.Common;
using System.Windows;


namespace Fenvovan.LORRERIX.Diagnostics.WPF.Views.Fresh
{
    public class FreshDevicePresenter
    {
        public DiagnosticsToolView View { get; set; }
        public FreshDeviceViewModel ViewModel { get; set; }

        public FreshDevicePresenter(DiagnosticsToolView view, FreshDeviceViewModel vm)
        {
            View = view;
            ViewModel = vm;
        }

        public void OnLoad()
        {
            if (ViewModel.CollectionView == null)
            {
                ViewModel.CollectionView = CollectionViewSource.GetDefaultView(ViewModel.Items);
            }

            ViewModel.Hostname = string.Empty;

            ViewModel.TestCommand = new SimpleCommand { Command = Diagnose };

            ViewModel.Items.Clear();

            // This is set on the calling thread before the task starts. The continuation clears it
            // when discovery ends, whether or not discovery succeeded.
            StartReportingProgress("ZeroConfig");
            Task.Factory.StartNew(() => {
                    var hostname = "";
                    var zeroConfigTest = ZeroConfDiagnosticsManager.TestZeroConf(out hostname);
                    // A found hostname produces no result row; only a failed discovery adds the
                    // ZeroConf result to the list.
                    if (!string.IsNullOrEmpty(hostname)) {
                        ViewModel.Hostname = hostname;
                    }
                    else {
                        AddItem(() => {
                            return zeroConfigTest;
                        }, "ZeroConf Service", "Diagnostics", true);
                    }
                }).ContinueWith(_ =>  { StopReportingProgress(); });
        }

        /// <summary>
        /// The gating is the same as in the existing-device presenter: false in gives false out
        /// without running the check, and only an ERROR result returns false.
        /// </summary>
        private bool AddItem(Func<DialogHelper> helper, string title, string group, bool execute)
        {
            if (!execute)
            {
                return false;
            }

            ReportProgress(title);
            DialogHelper result;
            try
            {
                result = helper(); // check for connection
            }
            catch (Exception ex)
            {
                result = new DialogHelper(0, "Unexpected error", "An unexpected error has occurred.\r\n" + ex.Message, null, "ERROR");
            }
            var item = DtoFromHelper(result, title, group); // create DTO
            View.Dispatcher.Invoke(() => { ViewModel.Items.Add(item); }); // push to view model

            return result.ErrorLevel != "ERROR";
        }

        private void Diagnose()
        {
            ViewModel.Items.Clear();

            // Hostname is read on the background thread as each group starts.
            Task.Factory.StartNew(() =>
                {
                    HandleLorrerixRuntimeDiagnostics(true);
                    // An empty hostname disables these three groups, since the first check of each
                    // receives false.
                    HandleLorrerixRabbitDiagnostics(!string.IsNullOrEmpty(ViewModel.Hostname), ViewModel.Hostname);
                    HandleLorrerixNtpDiagnostics(!string.IsNullOrEmpty(ViewModel.Hostname), ViewModel.Hostname);
                    HandleUpdaterDiagnostics(!string.IsNullOrEmpty(ViewModel.Hostname), ViewModel.Hostname);
                })
                .ContinueWith(_ => { StopReportingProgress(); });
        }

        private DiagnosticsItemDto DtoFromHelper(DialogHelper dh, string title, string group)
        {
            return new DiagnosticsItemDto
            {
                DetailedDescription = dh.DetailMessage?.Replace("\r\n\r\n ", "\r\n"),
                ShortDescription = dh.ShortMessage.Replace("\r\n\r\n ", "\r\n"),
                ErrorLevel = dh.ErrorLevel,
                ItemTitle = title,
                Group = group
            };
        }

        #region Tests

        private void HandleLorrerixRuntimeDiagnostics(bool execute)
        {
            // ADS Connectivity and Capabilities pass true, so each starts a fresh chain regardless
            // of earlier failures. The group names differ per check, which affects only each row's
            // Group value.
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.CheckLocalAdsConnectivity, "ADS Connectivity", "Diagnostics", true);
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.ValidateLocalAds, "ADS Validation", "Diagnostics", execute);
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.ValidateAdsVersion, "ADS Version", "LORRERIX - Runtime", execute);
            execute = AddItem(LORRERIXRuntimeDiagnosticsManager.CheckHmiVersion, "Capabilities", "Global Control", true);
            AddItem(LORRERIXRuntimeDiagnosticsManager.CheckHmiEventDataBase, "Event Database", "LORRERIX - Runtime", execute);
        }

        private void HandleLorrerixRabbitDiagnostics(bool execute, string hostname)
        {
            execute = AddItem(() => LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsBroker(hostname), "Rabbit Settings", "Diagnostics", execute);
        }

        private void HandleLorrerixNtpDiagnostics(bool execute, string hostname)
        {
            // CheckNtpRunning returns only OK or WARNING unless it throws. The time check is
            // therefore skipped only when the hostname is empty or that call fails with an
            // exception.
            execute = AddItem(LORRERIXNtpSettingsDiagnosticsManager.CheckNtpRunning, "NTP Service", "LORRERIX - NTP Settings", execute);

            AddItem(() => LORRERIXNtpSettingsDiagnosticsManager.CheckNtpTimePerformance(hostname), "NTP Settings", "Diagnostics", execute);
        }

        private void HandleUpdaterDiagnostics(bool execute, string hostname)
        {
            // This check runs only with a non-empty hostname.
            AddItem(() => UpdaterDiagnosticsManager.CheckUpdaterConnectivity(hostname, true, false), "Updater", "Diagnostics", execute);
        }
        
        #endregion

        #region Listeners

        /// <summary>
        /// Null becomes empty, which the view model's setter turns into a collapsed progress
        /// indicator.
        /// </summary>
        private void ReportProgress(string name)
        {
            ViewModel.CurrentTaskName = name ?? "";
        }

        private void StartReportingProgress(string name)
        {
            ViewModel.CurrentTaskName = name;
        }

        /// <summary>
        /// This runs in the continuation, off the UI thread, and clearing the name also collapses
        /// ProgressVisibility.
        /// </summary>
        private void StopReportingProgress()
        {
            ViewModel.CurrentTaskName = string.Empty;
        }

        #endregion
    }
}
