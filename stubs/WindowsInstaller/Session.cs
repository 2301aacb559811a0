// Stand-in for Windows Installer's managed binding (Microsoft.Deployment.WindowsInstaller).
// The real one calls msi.dll, which is Windows Installer itself and is not on these machines.
// Only the members MsiAppInstaller calls; the host (stubs/msiexec) or a test creates the Session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    public enum InstallMessage
    {
        ActionData,
        Progress
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    /// <summary>
    /// The installer properties handed to a deferred custom action.
    /// </summary>
    public sealed class CustomActionData : Dictionary<string, string>
    {
        public CustomActionData(IDictionary<string, string> values) : base(values)
        {
        }
    }

    public class Session
    {
        private readonly Dictionary<string, string> _properties;
        private readonly TextWriter _log;

        public Session(IDictionary<string, string> properties, TextWriter log)
        {
            _properties = new Dictionary<string, string>(properties);
            _log = log;
            CustomActionData = new CustomActionData(properties);
        }

        public CustomActionData CustomActionData { get; }

        /// <summary>
        /// An installer property; "" where it is unset.
        /// </summary>
        public string this[string property]
        {
            get { return _properties.TryGetValue(property, out var value) ? value : ""; }
            set { _properties[property] = value; }
        }

        public void Log(string msg)
        {
            _log.WriteLine(msg);
        }

        /// <summary>
        /// Progress messages move the installer's progress bar; ActionData text is shown and logged.
        /// </summary>
        public void Message(InstallMessage messageType, Record record)
        {
            // Only ActionData is logged here; a Progress record does nothing, and no MessageResult
            // comes back as it does from Windows Installer.
            if (messageType == InstallMessage.ActionData)
            {
                Log("ActionData: " + string.Join(" ", Enumerable.Range(1, record.FieldCount).Select(record.GetString)));
            }
        }
    }

    public class Record : IDisposable
    {
        private readonly object[] _fields;

        public Record(int fieldCount)
        {
            _fields = new object[fieldCount];
        }

        public Record(params object[] fields)
        {
            _fields = fields;
        }

        public int FieldCount => _fields.Length;

        /// <summary>
        /// A field, 1-based as in Windows Installer.
        /// </summary>
        public object this[int field]
        {
            get { return _fields[field - 1]; }
            set { _fields[field - 1] = value; }
        }

        public string GetString(int field)
        {
            return Convert.ToString(this[field]) ?? "";
        }

        public void Dispose()
        {
        }
    }
}
