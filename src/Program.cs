using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BrineVex.DebugConsole;
using BrineVex.Stream;

namespace BrineVex
{
    public static class Program
    {
        /// <summary>
        /// Every window runs its own UI thread; the program ends when all of them have ended.
        /// </summary>
        private static List<Thread> _list_form_threads = new List<Thread>();

        /// <summary>
        /// The program icon, shared by every form.
        /// </summary>
        private static Icon _icon = (Icon)new ComponentResourceManager(typeof(FormClient_RemoteControl)).GetObject("$this.Icon");

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            GALMERIX_Localization.SelectLanguageByName(GALMERIX_Settings.LanguageName);

            if (GALMERIX_Settings.ShowDebugConsoleOnStartup)
            {
                // Only the first line of a message carries its task name.
                GALMERIX_DebugConsole.EventDebugMessageArrived += (color, task_name, message_line) =>
                    Console.WriteLine(task_name != null ? String.Format("{0}: {1}", task_name, message_line) : message_line);
            }

            if (GALMERIX_Settings.AutoConnectOnStartup)
            {
                try
                {
                    GALMERIX_Stream.ConnectFromSettings();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, GALMERIX_Localization.GetCurrentLocalization("Connection not established"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            if (GALMERIX_Settings.ShowRemoteControlOnStartup)
                FormClient_RemoteControl.GetSingletonHandler();
            if (GALMERIX_Settings.ShowFileExplorerOnStartup)
                StartNewForm<FormClient_FileExplorer>();

            // A window may open another one, so the list is looked at again after each join.
            for (;;)
            {
                Thread thread;
                lock (_list_form_threads)
                    thread = _list_form_threads.FirstOrDefault(thread_form => thread_form.IsAlive);
                if (thread == null)
                    break;
                thread.Join();
            }

            // The communication thread is a foreground thread, so it has to be stopped.
            GALMERIX_Stream.Disconnect();
        }

        /// <summary>
        /// Creates the form on a new STA thread that runs its own message loop, and returns it
        /// once its handle exists, so Invoke and BeginInvoke can be used on it at once.
        /// </summary>
        public static T StartNewForm<T>() where T : Form, new()
        {
            T form = null;
            Exception exception = null;
            using (ManualResetEvent event_ready = new ManualResetEvent(false))
            {
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        // Mono's WindowsFormsSynchronizationContext hands every continuation to
                        // the thread that made the first one, so each window's thread gets a
                        // context of its own that hands them to itself.
                        WindowsFormsSynchronizationContext.AutoInstall = false;
                        form = new T();
                        IntPtr handle = form.Handle;
                        SynchronizationContext.SetSynchronizationContext(new CFormSynchronizationContext(form));
                    }
                    catch (Exception e)
                    {
                        exception = e;
                        return;
                    }
                    finally
                    {
                        event_ready.Set();
                    }
                    Application.Run(form);
                });
                thread.SetApartmentState(ApartmentState.STA);
                lock (_list_form_threads)
                    _list_form_threads.Add(thread);
                thread.Start();
                event_ready.WaitOne();
            }
            if (exception != null)
                throw new System.Reflection.TargetInvocationException(exception);
            return form;
        }

        /// <summary>
        /// Runs continuations on the thread of the form it was made for.
        /// </summary>
        private class CFormSynchronizationContext : SynchronizationContext
        {
            private readonly Control _control;

            public CFormSynchronizationContext(Control control)
            {
                _control = control;
            }

            /// <summary>
            /// Work for a window that has closed meanwhile is dropped with the window.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                try
                {
                    _control.BeginInvoke(callback, state);
                }
                catch (InvalidOperationException)
                {
                }
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                _control.Invoke(callback, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        /// <summary>
        /// Gives a form the program's common look; every form calls it after InitializeComponent.
        /// </summary>
        public static void GARDATORMod(Form form)
        {
            form.Icon = _icon;
        }
    }
}
