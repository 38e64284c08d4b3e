using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OptiCare.Tests
{
    /// <summary>Drives the program's windows as a user would: the start, clicks, message boxes.</summary>
    static class Gui
    {
        /// <summary>The main window as the start builds it, behind the licence gate.</summary>
        public static MainForm Start()
        {
            Assert.True(Program.Unlocked());
            var f = new MainForm();
            f.Show();
            Pump(Task.Delay(300));
            return f;
        }

        /// <summary>Runs the message loop until the task ends.</summary>
        public static T Pump<T>(Task<T> t) { Pump((Task)t); return t.Result; }
        public static void Pump(Task t, int seconds = 120)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!t.IsCompleted && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Assert.True(t.IsCompleted, "délai dépassé");
            t.GetAwaiter().GetResult();
        }

        /// <summary>Pumps until the condition holds.</summary>
        public static void Until(Func<bool> cond, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!cond() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Assert.True(cond(), "condition jamais remplie");
        }

        public static void Click(Control c) { typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty }); }

        public static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; } }
        public static NavButton Nav(MainForm f, string text) { return All(f).OfType<NavButton>().Single(n => n.Text == text); }
        public static T Show<T>(MainForm f, string nav) where T : Page { Click(Nav(f, nav)); Application.DoEvents(); return All(f).OfType<T>().Single(); }
        public static FlatBtn Button(Control root, string text) { return All(root).OfType<FlatBtn>().First(b => b.Text == text); }
        public static string Status(MainForm f) { return All(f).OfType<Label>().Last(l => l.Parent.Dock == DockStyle.Bottom && l.Parent.Parent == f).Text; }

        /// <summary>Answers every message box shown while the returned scope is open, and keeps their texts.</summary>
        public static Answers Answer(DialogResult r) { return new Answers(r); }
        public sealed class Answers : IDisposable
        {
            public readonly List<string> Texts = new List<string>();
            readonly Timer timer = new Timer { Interval = 50 };
            public Answers(DialogResult r)
            {
                timer.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        if (f.GetType().Name == "MessageBoxForm")
                        {
                            Texts.Add((string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(f));
                            f.DialogResult = r;
                        }
                };
                timer.Start();
            }
            public void Dispose() { timer.Stop(); timer.Dispose(); }
        }

        /// <summary>
        /// The registry backup folder that the fix makes. Backups are named to the second, so the fix
        /// waits for the next one: a fix of another test in this second would share the folder.
        /// </summary>
        public static string NewBackup(Action fix)
        {
            Pump(Task.Delay(1100));
            var before = Directory.Exists(RegEngine.BackupRoot) ? Directory.GetDirectories(RegEngine.BackupRoot) : new string[0];
            fix();
            return Directory.GetDirectories(RegEngine.BackupRoot).Except(before).Single();
        }

        /// <summary>A folder of the test's own, deleted at the end.</summary>
        public static string Dir() { string d = Path.Combine(Path.GetTempPath(), "opticare-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        public static void Old(string file, int bytes, double hours)
        {
            File.WriteAllBytes(file, new byte[bytes]);
            File.SetLastWriteTime(file, DateTime.Now.AddHours(-hours));
        }

        /// <summary>A shell script under a program's name, first on PATH for the scope.</summary>
        public static IDisposable OnPath(string name, string script)
        {
            string bin = Dir(), file = Path.Combine(bin, name);
            File.WriteAllText(file, "#!/bin/sh\n" + script);
            System.Diagnostics.Process.Start("chmod", "+x " + file).WaitForExit();
            return Env("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>Sets an environment variable for the scope, and restores it after.</summary>
        public static IDisposable Env(string name, string value)
        {
            string old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            return new Undo(() => Environment.SetEnvironmentVariable(name, old));
        }
        public static IDisposable HkcuValue(string key, string name, object value)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, value);
            return new Undo(() => { using (var k = Registry.CurrentUser.OpenSubKey(key, true)) k?.DeleteValue(name, false); });
        }
        /// <summary>A date as the licence stores it: the day count XOR its mask, and its check value.</summary>
        public static string LicDate(DateTime d)
        {
            int n = (int)(d.Date - Licences.LicenceData.Epoch).TotalDays;
            return Convert.ToString(n ^ 0x5A3C, 16) + "." + Convert.ToString((n * 7 + 3) % 97, 16);
        }

        /// <summary>The licence's two stores, registry and file, of the test's own.</summary>
        public static IDisposable LicenceStores(out string regKey, out string file)
        {
            string data = Dir();
            regKey = @"Software\OptiCareTest\" + Guid.NewGuid().ToString("N");
            file = Path.Combine(data, "OptiCare", "licence.dat");
            var a = Env("OPTICARE_LIC_REG", regKey); var b = Env("XDG_DATA_HOME", data);
            return new Undo(() => { a.Dispose(); b.Dispose(); Licence.Status(true); });
        }
        sealed class Undo : IDisposable { readonly Action a; public Undo(Action a) { this.a = a; } public void Dispose() { a(); } }
    }
}
