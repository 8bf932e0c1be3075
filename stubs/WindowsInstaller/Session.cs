// Stand-in for Windows Installer (the host that runs the custom actions): the members of
// Microsoft.Deployment.WindowsInstaller that the actions call, and a Main that plays msiexec's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>
    /// Only two results exist here; the Windows Installer library also has SkipRemainingActions,
    /// UserExit and NotExecuted.
    /// </summary>
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// The data of a deferred action, given as "Key=Value;Key=Value".
    /// </summary>
    public class CustomActionData
    {
        private readonly Dictionary<string, string> _data = new Dictionary<string, string>();

        /// <summary>
        /// Splits on every ';' without the library's escaping of ";;" as a literal semicolon, so
        /// such values are cut apart here.
        /// </summary>
        public CustomActionData(string data)
        {
            foreach (var pair in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = pair.IndexOf('=');
                _data[pair.Substring(0, index)] = pair.Substring(index + 1);
            }
        }

        public string this[string key] => _data[key];
    }

    public class Session
    {
        internal readonly SortedDictionary<string, string> Properties = new SortedDictionary<string, string>();

        public string this[string property]
        {
            get { return Properties.TryGetValue(property, out var value) ? value : ""; }
            set { Properties[property] = value ?? ""; }
        }

        public CustomActionData CustomActionData => new CustomActionData(this["CustomActionData"]);

        /// <summary>
        /// Writes to the console, while the library's Log writes to the installer's log.
        /// </summary>
        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }

    public static class Msiexec
    {
        /// <summary>
        /// Runs one custom action: &lt;custom actions dll&gt; &lt;Class.Method&gt; [NAME=VALUE ...].
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !args[1].Contains("."))
            {
                Console.Error.WriteLine("usage: <custom actions dll> <Class.Method> [NAME=VALUE ...]");
                return 2;
            }

            var className = args[1].Substring(0, args[1].LastIndexOf('.'));
            var methodName = args[1].Substring(className.Length + 1);
            var method = Assembly.LoadFrom(args[0]).GetTypes()
                .Where(type => type.Name == className || type.FullName == className)
                .Select(type => type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m != null && m.IsDefined(typeof(CustomActionAttribute)));
            if (method == null)
            {
                Console.Error.WriteLine("no custom action " + args[1]);
                return 2;
            }

            var session = new Session();
            foreach (var property in args.Skip(2))
            {
                var index = property.IndexOf('=');
                session[property.Substring(0, index)] = property.Substring(index + 1);
            }

            ActionResult result;
            try
            {
                result = (ActionResult)method.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException e)
            {
                // Windows Installer takes an exception thrown by an action for its failure.
                Console.WriteLine(e.InnerException);
                result = ActionResult.Failure;
            }

            Console.WriteLine("ActionResult=" + result);
            foreach (var property in session.Properties)
            {
                Console.WriteLine(property.Key + "=" + property.Value);
            }

            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
