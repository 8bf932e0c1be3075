/*
 * Installer custom actions that adjust the HMI web configuration for MachineInsight and manage
 * related processes. The two XML paths are fixed under one cfg folder and shared by the add and
 * remove actions. MachineInsightUpdateConfig runs only for HMI 11.13 or later. It creates a
 * missing default MachineInsightConfig.xml and ensures NavigationController.xml has a
 * "MachineInsight" item inside a "Support" group. Whenever it creates or adds anything, it sets
 * MI_MACHINE_INSIGHT_REQUIRES_ACTION to "yes". RemoveMachineInsightsTab undoes the navigation
 * entry, and the other actions close, start or open related programs.
 */
using Fenvovan.LORRERIX.DataAcquiring;
using Fenvovan.LORRERIX.Installers.Common;
using Fenvovan.LORRERIX.Installers.Common.Native;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.Helpers;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.Resources;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ActionClasses
{
	public class MachineInsightActions
	{
		private const string TARGET_PATH = "C:\\Fenvovan\\Hmi\\Web\\cfg";
		private const string MACHINE_INSIGHT_CONFIG_FILENAME = "MachineInsightConfig.xml";
		private const string NAVIGATION_CONTROLLER_FILENAME = "NavigationController.xml";

		private static readonly string machineInsightConfigFullPath = Path.Combine(TARGET_PATH, MACHINE_INSIGHT_CONFIG_FILENAME);

		private static readonly string navControllerFullPath = Path.Combine(TARGET_PATH, NAVIGATION_CONTROLLER_FILENAME);

		private const string MachineInsightXmlValue = "MachineInsight";


		[CustomAction]
		public static ActionResult RemoveMachineInsightsTab(Session session)
		{
			if (!File.Exists(navControllerFullPath))
			{
				return ActionResult.Success;
			}

			var xmlDocument = new XmlDocument();
			xmlDocument.Load(navControllerFullPath);
			// The XPath searches the whole document, but SelectSingleNode returns only the first
			// matching item, so any further duplicates stay in the file.
			var itemNode = xmlDocument.SelectSingleNode($"//item[@title='{MachineInsightXmlValue}']");
			if (itemNode == null)
			{
				return ActionResult.Success;
			}

			itemNode.ParentNode?.RemoveChild(itemNode);
			// The file is rewritten only when an item was found; a missing file or a missing item
			// leaves the disk untouched.
			xmlDocument.Save(navControllerFullPath);
			return ActionResult.Success;
		}

		/// <summary>
		/// Client processes that own a main window are only asked to close and are not waited for.
		/// Windowless clients are treated as embedded in a host window: any child window they own
		/// under each host main window is closed, and then the process is killed whether or not
		/// such a child window was found.
		/// </summary>
		public static void CloseEvenIfEmbeddedApp(string clientProcessName, string hostProcessName)
		{
			// Top-level handles are enumerated once, before any window is closed.
			var allTopWindowHandles = User32.EnumerateWindowHandles();
			var hostMainWindows = Process.GetProcessesByName(hostProcessName).Select(x => x.MainWindowHandle).ToList();

			foreach (var process in Process.GetProcessesByName(clientProcessName))
			{
				if (process.MainWindowHandle != IntPtr.Zero)
				{
					process.CloseMainWindow();
				}
				else
				{
					var pid = process.Id;

					foreach (var hwnd in hostMainWindows)
					{
						if (hwnd == IntPtr.Zero)
						{
							continue;
						}

						// This yields hwnd itself when it is among the enumerated top-level
						// windows, otherwise IntPtr.Zero.
						var topWindowHandle = allTopWindowHandles.FirstOrDefault(x => x == hwnd);
						var childWindowHandle = User32.FindChildWindow(topWindowHandle, pid);
						if (childWindowHandle != IntPtr.Zero)
						{
							User32.CloseWindow(childWindowHandle);
						}
					}

					process.Kill();
				}
			}
		}

		[CustomAction]
		public static ActionResult CloseHmiIntegrationAndDiagnosticsTool(Session session)
		{
			CloseEvenIfEmbeddedApp("Fenvovan.LORRERIX.HmiIntegration", "bin2f32.dll");
			// Processes whose name starts with the prefix (compared after lowercasing) are closed
			// only if they have a main window; windowless ones keep running.
			Process.GetProcesses()
				.Where(x => x.MainWindowHandle != IntPtr.Zero && x.ProcessName.ToLower().StartsWith("MI_DiagnosticsTool".ToLower()))
				.ToList()
				.ForEach(x => x.CloseMainWindow());
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult StartHmiIntegration(Session session)
		{
			var outputFolder = Path.Combine(PathUtilities.ProgramFilesFolder, "Fenvovan", "FenvovanGCDataCollector");

			// The executable is started only if the install folder exists, with the "trayicon"
			// argument and without waiting.
			if (Directory.Exists(outputFolder))
			{
				Process.Start(Path.Combine(outputFolder, "Fenvovan.LORRERIX.HmiIntegration.exe"), "trayicon");
			}

			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult RunTimeCpl(Session session)
		{
			Process.Start("timedate.cpl");
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult MachineInsightUpdateConfig(Session session)
		{
			HmiVersion hmiVersion = null;
			// A read failure shows an error dialog through the session but still returns Success,
			// so the install goes on without MachineInsight setup.
			string hmiVersionFilePath = @"C:\Fenvovan\Info\Version.xml";
			try
			{
				hmiVersion = HmiVersion.Deserialize<HmiVersion>(hmiVersionFilePath);
			}
			catch (Exception ex)
			{
				var dialogHelper = new DialogHelper(-1, "HMI must be intalled on machine, if you want to use MI."
					, "Cannot read file [" + hmiVersionFilePath + "]", ex.Message, "ERROR");
				SessionHelper.UpdateSession(session, dialogHelper);
				return ActionResult.Success;
			}

			// Version gate: 10.x stops here, 11.12 stops at the next check, while 11.13 and 12.0
			// both continue.
			if (hmiVersion.HmiMajor < 11)
			{
				return ActionResult.Success;
			}

			if (hmiVersion.HmiMajor == 11 && hmiVersion.HmiMinor < 13)
			{
				return ActionResult.Success;
			}

			// Generate if not exists
			if (!File.Exists(machineInsightConfigFullPath))
			{
				session["MI_MACHINE_INSIGHT_REQUIRES_ACTION"] = "yes";
				// An existing config file is never overwritten.
				File.WriteAllText(machineInsightConfigFullPath, ActionResources.MachineInsightConfig);
			}

			if (!File.Exists(navControllerFullPath))
			{
				session["MI_MACHINE_INSIGHT_REQUIRES_ACTION"] = "yes";
				File.WriteAllText(navControllerFullPath, ActionResources.NavigationController);
			}
			else
			{
				var navigationChanged = false;
				var naviControllerXml = XElement.Parse(File.ReadAllText(navControllerFullPath));
				// Only direct children of the root are searched, and the group title is matched
				// case-insensitively. A "Support" group nested deeper is not seen, so a new one is
				// appended.
				var groupNode = naviControllerXml.Elements("group").FirstOrDefault(x =>
					x.Attribute("title")?.Value.Equals("Support", StringComparison.InvariantCultureIgnoreCase) ?? false);
				var machineInsightNode = new XElement("item", new XAttribute("title", MachineInsightXmlValue));

				if (groupNode == null)
				{
					session["MI_MACHINE_INSIGHT_REQUIRES_ACTION"] = "yes";
					groupNode = new XElement("group", new XAttribute("title", "Support"));
					groupNode.Add(machineInsightNode);

					naviControllerXml.Add(groupNode);
					navigationChanged = true;
				}
				else
				{
					if (!groupNode.Elements("item").Any(element =>
						element.Attribute("title")?.Value.Equals(MachineInsightXmlValue) ?? false))
					{
						session["MI_MACHINE_INSIGHT_REQUIRES_ACTION"] = "yes";
						groupNode.Add(machineInsightNode);
						navigationChanged = true;
					}
				}

				if (navigationChanged)
				{
					// XElement.ToString writes the element without an XML declaration.
					var modifiedXml = naviControllerXml.ToString();

					try
					{
						File.WriteAllText(navControllerFullPath, modifiedXml);
					}
					catch (Exception ex)
					{
						var dialogHelper = new DialogHelper(-1, "Error updating file", "Error updating file NavigationController.xml",
							ex.Message, "ERROR");
						SessionHelper.UpdateSession(session, dialogHelper);
						// A failed write is the only path in this action that returns Failure.
						return ActionResult.Failure;
					}
				}
			}

			return ActionResult.Success;
		}
	}
}
