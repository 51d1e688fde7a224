// Stand-in of Rhino's Eto platform (Rhino supplies one; none is served): one generic handler that
// keeps property values, registered for every Eto handler interface. UITimer, the file and folder
// dialogs and clicking a panel's button or check box are its only behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Forms;

namespace Rhino.UI.Controls
{
    public class EtoHandler : DispatchProxy
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            object value;
            if (name.StartsWith("set_") && args.Length == 1)
            {
                _values[name.Substring(4)] = args[0];
                return null;
            }
            if (name.StartsWith("get_") && _values.TryGetValue(name.Substring(4), out value))
                return value;
            // Start and Stop only record or drop a due time here, and Elapsed fires only when
            // RunDueTimers is called, unlike a real Eto platform, where UITimer raises Elapsed on
            // its own from the UI message loop.
            if (name == "Start" || name == "Stop")
                EtoHost.SetTimer((UITimer)_values["Widget"], name == "Start");
            if (name == "ShowDialog")
                return ShowDialog();
            // Any property that was never set and any method not handled above returns the default
            // of its return type, such as zero, false or null, unlike a real Eto platform, whose
            // native controls keep and report their own state.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }

        /// <summary>Prints the title and takes the next input line as the answer; an empty line cancels.</summary>
        private DialogResult ShowDialog()
        {
            object title;
            _values.TryGetValue("Title", out title);
            RhinoApp.WriteLine("Dialog: " + title);
            string answer = Commands.Command.Running(() => Host.NextLine());
            if (string.IsNullOrEmpty(answer))
                return DialogResult.Cancel;
            _values[_values["Widget"] is SelectFolderDialog ? "Directory" : "FileName"] = answer.Trim();
            return DialogResult.Ok;
        }
    }

    class EtoHost : Eto.Platform
    {
        private static readonly Dictionary<UITimer, DateTime> Timers = new Dictionary<UITimer, DateTime>();

        public override string ID { get { return "RhinoStandIn"; } }

        public EtoHost()
        {
            MethodInfo create = typeof(DispatchProxy).GetMethod("Create");
            foreach (Type type in typeof(Eto.Widget).Assembly.GetTypes().Where(t => t.IsInterface && typeof(Eto.Widget.IHandler).IsAssignableFrom(t)))
            {
                MethodInfo make = create.MakeGenericMethod(type, typeof(EtoHandler));
                Add(type, () => make.Invoke(null, null));
            }
        }

        internal static void SetTimer(UITimer timer, bool running)
        {
            if (running)
                Timers[timer] = DateTime.UtcNow.AddSeconds(timer.Interval);
            else
                Timers.Remove(timer);
        }

        /// <summary>Seconds until the next timer is due, at most one.</summary>
        internal static double NextTimerDue()
        {
            double wait = Timers.Count == 0 ? 1 : Timers.Values.Min(d => (d - DateTime.UtcNow).TotalSeconds);
            return Math.Max(0, Math.Min(1, wait));
        }

        internal static void RunDueTimers()
        {
            foreach (UITimer timer in Timers.Where(p => p.Value <= DateTime.UtcNow).Select(p => p.Key).ToList())
            {
                if (!Timers.ContainsKey(timer))
                    continue;
                Timers[timer] = DateTime.UtcNow.AddSeconds(timer.Interval);
                Raise(timer, "OnElapsed");
            }
        }

        /// <summary>Calls a widget's protected On... method, as a native control does when its event fires.</summary>
        internal static void Raise(object widget, string method)
        {
            MethodInfo m = widget.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(EventArgs) }, null);
            m.Invoke(widget, new object[] { EventArgs.Empty });
        }

        /// <summary>Clicks the open panels' button or check box with that text.</summary>
        internal static bool Click(string text)
        {
            foreach (Control control in Panels.Open.Values.SelectMany(AllControls))
            {
                var textControl = control as TextControl;
                if (textControl == null || !string.Equals(textControl.Text, text, StringComparison.OrdinalIgnoreCase))
                    continue;
                var check = control as CheckBox;
                if (check != null)
                {
                    check.Checked = check.Checked != true;
                    Raise(check, "OnCheckedChanged");
                    return true;
                }
                if (control is Button)
                {
                    Raise(control, "OnClick");
                    return true;
                }
            }
            return false;
        }

        private static IEnumerable<Control> AllControls(Control panel)
        {
            var container = panel as Container;
            return new[] { panel }.Concat(container == null ? Enumerable.Empty<Control>() : container.Children);
        }

        /// <summary>The open panels' texts, one control a line: labels as they are, [button], [x] check box.</summary>
        internal static string PanelTexts()
        {
            var lines = new List<string>();
            foreach (var pair in Panels.Open)
            {
                lines.Add("--- " + Panels.Captions[pair.Key] + " ---");
                foreach (Control control in AllControls(pair.Value))
                {
                    if (control is CheckBox)
                        lines.Add((((CheckBox)control).Checked == true ? "[x] " : "[ ] ") + ((CheckBox)control).Text);
                    else if (control is Button)
                        lines.Add("[" + ((Button)control).Text + "]");
                    else if (control is TextControl && ((TextControl)control).Text != "")
                        lines.Add(((TextControl)control).Text);
                }
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}
