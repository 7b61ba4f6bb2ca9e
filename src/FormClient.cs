using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BrineVex
    {
    /// <summary>
    /// Класс, представляющий клиентское окно
    /// </summary>
    public class FormClient: Form
        {
        /// <summary>
        /// Данный атрибут показывает, нужно ли сохранять размер окна
        /// </summary>
        public bool EnableSizeSettings { get; set;}

        /// <summary>
        /// Данный атрибут показывает, нужно ли сохранять расположение окна
        /// </summary>
        public bool EnableLocationSettings { get; set; }

        public FormClient()
            : base() 
            {
            InitializeComponent();
            }

        /// <summary>
        /// Override this to refill translated text. The base does nothing.
        /// </summary>
        public virtual void ApplyLocalization()
            {
            }

        /// <summary>
        /// Each form's ApplyLocalization is queued on that form's own UI thread with BeginInvoke
        /// and runs later, not before this method returns. Forms without a handle are skipped,
        /// because BeginInvoke needs one.
        /// </summary>
        public void ApplyLocalizationToAll()
            {
            foreach (FormClient form in _list_form_clients)
                {
                if (form.IsHandleCreated)
                    {
                    form.BeginInvoke(new Action(form.ApplyLocalization));
                    }
                }
            }

        protected override void OnLoad(EventArgs e)
            {
            base.OnLoad(e);
            // Добавляем форму в список
            _list_form_clients.Add(this);
            // Если нужно - настраиваем местоположение
            if (EnableLocationSettings == true)
                {
                // Location is restored before Size and both are clamped afterwards, so a position
                // saved on a monitor that is now gone is pulled back into view.
                Location = GALMERIX_Settings.PointGet( GetType().Name, Location );
                }
            // Если нужно - настраиваем размер
            if (EnableSizeSettings == true)
                {
                Size = GALMERIX_Settings.SizeGet(GetType().Name, Size);
                }
            // Проверим, умещается ли окно на текущем мониторе
            CorrectBounds();
            }

        /// <summary>
        /// Location and Size are read before base.OnClosed so the values stored are those the
        /// window had while it was open; a minimized or maximized window stores its normal ones.
        /// </summary>
        protected override void OnClosed(EventArgs e)
            {
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // Если нужно - сохраняем местоположение
            if (EnableLocationSettings == true)
                {
                GALMERIX_Settings.PointSet(GetType().Name, bounds.Location);
                }
            // Если нужно - сохраняем размер
            if (EnableSizeSettings == true)
                {
                GALMERIX_Settings.SizeSet(GetType().Name, bounds.Size);
                }
            //
            base.OnClosed(e);
            // Удаляем форму из списка
            _list_form_clients.Remove(this);
            }

        /// <summary>
        /// Clamps in two passes. The first fixes the top-left corner and caps the size to the
        /// working area. The second shifts the window left or up so it ends inside. Example:
        /// working area 0..1000 wide, window X=900, Width=300 gives X=700.
        /// </summary>
        public void CorrectBounds()
            {
            // Определяем экран, на котором находится окно
            Screen screen = Screen.FromControl(this);
            // Определяем доступный прямоугольник
            Rectangle rect_working = screen.WorkingArea;
            // Определяем rect нашего окна
            Rectangle rect_bounds = Bounds;
            // Сначала проверяем этот rect на соответствие доступному прямоугольнику
            if (rect_bounds.X < rect_working.X)
                {
                rect_bounds.X = rect_working.X;
                }
            if (rect_bounds.Y < rect_working.Y)
                {
                rect_bounds.Y = rect_working.Y;
                }
            if (rect_bounds.Width > rect_working.Width)
                {
                rect_bounds.Width = rect_working.Width;
                }
            if (rect_bounds.Height > rect_working.Height)
                {
                rect_bounds.Height = rect_working.Height;
                }

            // Теперь проверяем окно, чтобы оно НЕ выходило за доступный прямоугольник
            if (rect_bounds.Right > rect_working.Right)
                {
                rect_bounds.X = rect_working.Right - rect_bounds.Width;
                }
            if (rect_bounds.Bottom > rect_working.Bottom)
                {
                rect_bounds.Y = rect_working.Bottom - rect_bounds.Height;
                }

            Bounds = rect_bounds;
            }

        protected override void Dispose(bool disposing)
            {
            if (disposing && (components != null))
                {
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        #region Код, автоматически созданный конструктором форм

        /// <summary>
        /// Требуется переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Обязательный метод для поддержки конструктора - не изменяйте 
        /// содержимое данного метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
            {
            this.SuspendLayout();
            // 
            // FormClient
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(423, 284);
            this.Name = "FormClient";
            this.ResumeLayout(false);
            }

        #endregion

        /// <summary>
        /// Shared by all FormClient instances. A form is added in OnLoad and removed in OnClosed,
        /// so only loaded, not yet closed forms are listed.
        /// </summary>
        private static List<FormClient> _list_form_clients = new List<FormClient>();
        }
    }
