/*
 * Sends debug text to subscribers of EventDebugMessageArrived, one line at a time, each with a
 * color chosen by task name. Text comes from direct DBG calls or from the async stream channel. On
 * that channel, message commands append text to a shared buffer, and a flush command emits the
 * buffer under the task name the flush carries. Each message is split and raised under one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BrineVex.Stream;

namespace BrineVex.DebugConsole
{
    public static class GALMERIX_DebugConsole
    {
        /// <summary>
        /// Eight colors handed out in turn to new task names, so the ninth distinct task reuses the
        /// first color.
        /// </summary>
        private static Color[] _tasks_colors;

        private static object _mutex_appender;
        private static int _tasks_color_idx;
        private static Dictionary<string, Color> _dict_tasks_color;
        /// <summary>
        /// Task of the previous message. It starts as a new GUID string so that the first message
        /// with an ordinary task name shows that name.
        /// </summary>
        private static string _last_task;
        private static System.Text.StringBuilder _sb_debug_message;

        public static event Action<Color, string, string> EventDebugMessageArrived;

        static GALMERIX_DebugConsole()
        {
            GALMERIX_DebugConsole._tasks_colors = new Color[]
                {
                    Color.SlateBlue ,
                    Color.Sienna ,
                    Color.DarkCyan ,
                    Color.DarkGreen ,
                    Color.DarkMagenta ,
                    Color.CornflowerBlue ,
                    Color.DarkGoldenrod ,
                    Color.Maroon
                };

            GALMERIX_DebugConsole._mutex_appender = new object();

            GALMERIX_DebugConsole._dict_tasks_color = new Dictionary<string, Color>();
            GALMERIX_DebugConsole._last_task = Guid.NewGuid().ToString();
            GALMERIX_DebugConsole._sb_debug_message = new System.Text.StringBuilder();

            GALMERIX_Stream.ChannelAsync.RegisterHandler(GALMERIX_Stream.ECommand.ASYNCDC_DBG_MESSAGE, (id, data) => GALMERIX_DebugConsole._sb_debug_message.Append(GALMERIX_Stream.Encoding.GetString(data)));
            // The flush payload is the task name, not text. The chunks buffered so far become the
            // message, so they must arrive before their flush.
            GALMERIX_Stream.ChannelAsync.RegisterHandler(GALMERIX_Stream.ECommand.ASYNCDC_DBG_FLUSH, (id, data) =>
            {
                GALMERIX_DebugConsole.DBG(GALMERIX_Stream.Encoding.GetString(data), GALMERIX_DebugConsole._sb_debug_message.ToString());
                GALMERIX_DebugConsole._sb_debug_message = new System.Text.StringBuilder();
            });
        }

        private static Color _GetTaskColor(string task)
        {
            Color color;
            // The name is lowered before lookup, so "Net" and "NET" share one color.
            task = task.ToLower();

            if (!GALMERIX_DebugConsole._dict_tasks_color.TryGetValue(task, out color))
            {
                color = GALMERIX_DebugConsole._tasks_colors[GALMERIX_DebugConsole._tasks_color_idx++];
                GALMERIX_DebugConsole._dict_tasks_color.Add(task, color);

                // Wraps after the last entry: after the eighth new task the index reaches 8 and is
                // reset to 0.
                if (GALMERIX_DebugConsole._tasks_color_idx >= GALMERIX_DebugConsole._tasks_colors.Length)
                    GALMERIX_DebugConsole._tasks_color_idx = 0;
            }

            return color;
        }

        private static void _SendMessage(string task, string message)
        {
            Color color;
            string[] lines;

            lock (GALMERIX_DebugConsole._mutex_appender)
            {
                // The prefix tests are case-sensitive, unlike the color lookup.
                if (task == null) color = Color.Red;
                else if (task.StartsWith("_sys")) color = Color.Black;
                else if (task.StartsWith("_err")) color = Color.Red;
                else color = GALMERIX_DebugConsole._GetTaskColor(task);

                // When the task repeats the previous one, a null name is sent, so subscribers see
                // the name only when it changes. This comparison is case-sensitive.
                if (string.Compare(task, GALMERIX_DebugConsole._last_task) == 0)
                    task = null;
                else _last_task = task;

                // Every line-ending style is a split point and empty lines are kept, so
                // "a\r\n\r\nb" gives three lines.
                lines = message.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

                foreach (string line in lines)
                {
                    GALMERIX_DebugConsole._DebugMessageArrived(color, task, line);
                    task = null;
                }
            }
        }

        private static void _DebugMessageArrived(Color color, string task_name, string message_line)
        {
            // A local copy stops an unsubscribe on another thread, between the null test and the
            // call, from leaving a null delegate.
            Action<Color, string, string> evarrived = GALMERIX_DebugConsole.EventDebugMessageArrived;

            // A throwing subscriber is ignored, so the rest of the message's lines are still
            // raised.
            try
            {
                if (evarrived != null)
                    evarrived(color, task_name, message_line);
            }
            catch
            {
            }
        }

        public static void DBG(string task_name, string message)
        {
            GALMERIX_DebugConsole._SendMessage(task_name, message);
        }

        public static void DBG(string task_name, string format, params object[] args)
        {
            DBG(task_name, string.Format(format, args));
        }
    }
}
