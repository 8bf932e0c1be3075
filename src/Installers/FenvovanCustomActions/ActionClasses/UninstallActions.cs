/*
 * Windows Installer custom actions that delete the configuration folder and carry
 * ProgramSettings.xml and RabbitSettings.xml across a reinstall. BackupConfigFolder copies each
 * file's full text into the session properties PROGRAM_SETTINGS_XML and RABBIT_SETTINGS_XML.
 * RestoreConfigFolder reads those same properties, writes the saved text back over the newly
 * installed files, and then adds elements the older file layouts lack. The two update methods are
 * public and can be called on any path; each loads, patches and saves one XML file.
 */
namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ActionClasses {
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Xml;

    using Microsoft.Deployment.WindowsInstaller;

    /// <summary>
    /// Uninstallation actions.
    /// </summary>
    public class UninstallActions {
        /// <summary>
        /// Remove the configuration folder.
        /// </summary>
        /// <param name="session">
        /// Installation session.
        /// </param>
        /// <returns>
        /// Action status.
        /// </returns>
        [CustomAction]
        public static ActionResult RemoveLORRERIXConfig(Session session) {
            // The path comes from the ConfigFolder session property, and the recursive delete
            // removes every file and subfolder beneath it.
            string configFolder = session["ConfigFolder"];
            // Any exception from the existence check or the delete is caught and ignored, so the
            // action reports Success even if the folder is still there.
            try {
                if (Directory.Exists(configFolder)) {
                    Directory.Delete(configFolder, true);
                }
            } catch (Exception) {
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Copy settings in the configuration folder to temporary variables.
        /// </summary>
        /// <param name="session">
        /// Installation session.
        /// </param>
        /// <returns>
        /// Action status.
        /// </returns>
        [CustomAction]
        public static ActionResult BackupConfigFolder(Session session) {
            // Settings file paths.
            var programSettingsPath = Path.Combine(
                session["ConfigFolder"],
                "ProgramSettings.xml");
            var rabbitSettingsPath = Path.Combine(
                session["ConfigFolder"],
                "RabbitSettings.xml");

            // Save settings in configuration folder.
            if (File.Exists(programSettingsPath)) {
                // The whole file text goes into a session property so it can be read back later by
                // RestoreConfigFolder.
                session["PROGRAM_SETTINGS_XML"] =
                    File.ReadAllText(programSettingsPath);
            } else {
                // A missing file is stored as an empty string, which RestoreConfigFolder treats as
                // nothing to write back.
                session["PROGRAM_SETTINGS_XML"] = "";
            }

            if (File.Exists(rabbitSettingsPath)) {
                session["RABBIT_SETTINGS_XML"] =
                    File.ReadAllText(rabbitSettingsPath);
            } else {
                session["RABBIT_SETTINGS_XML"] = "";
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Restore configuration folder contents.
        /// </summary>
        /// <param name="session">
        /// Installation session.
        /// </param>
        /// <returns>
        /// Action status.
        /// </returns>
        [CustomAction]
        public static ActionResult RestoreConfigFolder(Session session) {
            // Settings file paths.
            var programSettingsFilePath = Path.Combine(
                session["ConfigFolder"],
                "ProgramSettings.xml");
            var rabbitSettingsXmlPath = Path.Combine(
                session["ConfigFolder"],
                "RabbitSettings.xml");

            string programSettingsContent = session["PROGRAM_SETTINGS_XML"];
            string rabbitSettingsContent = session["RABBIT_SETTINGS_XML"];

            // Update program settings.
            if (File.Exists(programSettingsFilePath) &&
                !string.IsNullOrEmpty(programSettingsContent)) {
                File.WriteAllText(programSettingsFilePath, programSettingsContent);
            }

            if (File.Exists(rabbitSettingsXmlPath) &&
                !string.IsNullOrEmpty(rabbitSettingsContent)) {
                File.WriteAllText(rabbitSettingsXmlPath, rabbitSettingsContent);
            }

            // Update settings.
            UpdateRabbitSettingsXml(rabbitSettingsXmlPath);
            UpdateProgramSettingsXml(programSettingsFilePath);

            return ActionResult.Success;
        }

        /// <summary>
        /// Updates an 1.x "RabbitSettings.xml" file retrieved from a previous install.
        /// </summary>
        /// <param name="rabbitSettingsXml">
        /// Path to "RabbitSettings.xml".
        /// </param>
        public static void UpdateRabbitSettingsXml(string rabbitSettingsXml) {
            if (!File.Exists(rabbitSettingsXml)) {
                return;
            }

            var xmlDocument = new XmlDocument();
            // A null resolver keeps Load from fetching external resources such as DTDs or entities
            // referenced by the file.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(rabbitSettingsXml);
            // The search matches an Enabled element at any depth; only when none exists is
            // <Enabled>true</Enabled> appended to the first RabbitSettings element.
            if (xmlDocument.SelectSingleNode("//Enabled") == null) {
                var rabbitSettings = xmlDocument.SelectSingleNode("//RabbitSettings");
                var enabled = xmlDocument.CreateElement("Enabled");
                enabled.InnerText = "true";
                // With no RabbitSettings element the new node is never attached, so the file stays
                // unchanged apart from being re-saved.
                if (rabbitSettings != null) {
                    rabbitSettings.AppendChild(enabled);
                }
            }
            // The document is saved even when nothing was added, which can reformat the file.
            xmlDocument.Save(rabbitSettingsXml);
        }

        /// <summary>
        /// Updates an 1.x "ProgramSettings.xml" file retrieved from a previous install.
        /// </summary>
        /// <param name="programSettingsFile">
        /// Path to "ProgramSettings.xml".
        /// </param>
        public static void UpdateProgramSettingsXml(string programSettingsFile) {
            if (!File.Exists(programSettingsFile)) {
                return;
            }

            var xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(programSettingsFile);
            // Same pattern as UpdateRabbitSettingsXml: when no DataSendingIntervalInSeconds
            // element exists anywhere, one with the value 300 is appended under the first
            // ProgramSettings element, if there is one.
            if (xmlDocument.SelectSingleNode("//DataSendingIntervalInSeconds") == null) {
                var programSettings = xmlDocument.SelectSingleNode("//ProgramSettings");
                var dataSendingIntervalInSeconds = xmlDocument.CreateElement("DataSendingIntervalInSeconds");
                dataSendingIntervalInSeconds.InnerText = "300";
                if (programSettings != null) {
                    programSettings.AppendChild(dataSendingIntervalInSeconds);
                }
            }
            xmlDocument.Save(programSettingsFile);
        }
    }
}
