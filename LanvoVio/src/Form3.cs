/*
 * Builds a modal settings editor from the decrypted settings.dat of one folder, with one label and
 * one text box per settings line, filled in file order. OK joins the boxes back with CRLF and
 * passes the text to a fresh Settings through SetText. Only when that returns "OK" are the text
 * and the Settings published and the dialog closed with OK; otherwise the error is logged, shown
 * in a message box and the dialog stays open. Cancel closes it through its DialogResult alone.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanvoVio
{
    /// <summary>
    /// Диалог настроек: одно поле на каждую строку текста настроек из settings.dat каталога path.
    /// On OK the edited text is in strNewSettings and the settings made from it in new_Settings;
    /// the caller saves them (Settings.Encrypt).
    /// </summary>
    public class Form3 : Form
    {
        /// <summary>
        /// Set only by an accepted OK; stays null after Cancel or after refused text.
        /// </summary>
        public Settings new_Settings;
        public string strNewSettings;

        private LogFile m_Log;
        /// <summary>
        /// Passed to SetText so the new Settings records this folder, which its Encrypt later
        /// writes into.
        /// </summary>
        private string m_strPath;
        /// <summary>
        /// Index i holds settings line i and matches m_Names[i].
        /// </summary>
        private TextBox[] m_Boxes = new TextBox[Settings.LineCount];

        // подписи строк настроек в порядке строк settings.dat
        private static readonly string[] m_Names = {
            "Адрес сервера", "Версия", "GLN", "Тип отправки", "Тип получения", "Тип ECoDonline",
            "Тип WEDI", "Тип 2007", "Тип интернет доступа", "Тип связи для отправки",
            "Тип связи для получения", "Поддержка МДЛП (1/0)", "Печать кодов маркировки (1/0)",
            "Алгоритм расчета кодов маркировки", "Логин", "Пароль", "Таймаут", "Рабочий каталог",
            "Файл лога", "Прокси (1/0)", "Прокси-сервер", "Авторизация на прокси (1/0)",
            "Пользователь прокси", "Пароль прокси", "Домен прокси",
            "Менять статус принятых документов (1/0)", "Заблокированные связи (через ;)" };

        public Form3(LogFile p_Log, string path)
        {
            m_Log = p_Log;
            m_strPath = path;
            // CRLF becomes LF before the split, so either line ending works. If settings.dat is
            // missing or unreadable, Decrypt gives "", which splits into one empty line, so every
            // box starts empty.
            string[] lines = Settings.Decrypt(path).Replace("\r\n", "\n").Split('\n');

            Text = "Настройки";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Rows are 22 px apart: with 27 lines the client height is 56 + 594 = 650, and the
            // buttons sit at 16 + 594 = 610.
            ClientSize = new Size(560, 56 + Settings.LineCount * 22);
            for (int i = 0; i < Settings.LineCount; i++)
            {
                Label label = new Label();
                label.Text = m_Names[i];
                label.SetBounds(10, 12 + i * 22, 250, 20);
                m_Boxes[i] = new TextBox();
                m_Boxes[i].SetBounds(270, 10 + i * 22, 260, 20);
                if (i < lines.Length)
                    m_Boxes[i].Text = lines[i];
                Controls.Add(label);
                Controls.Add(m_Boxes[i]);
            }

            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(340, 16 + Settings.LineCount * 22, 90, 26);
            // OK uses a handler rather than a DialogResult so it can refuse bad text and keep the
            // dialog open.
            ok.Click += new EventHandler(ok_Click);
            Button cancel = new Button();
            cancel.Text = "Отмена";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(440, 16 + Settings.LineCount * 22, 90, 26);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void ok_Click(object sender, EventArgs e)
        {
            string[] lines = new string[Settings.LineCount];
            for (int i = 0; i < Settings.LineCount; i++)
                lines[i] = m_Boxes[i].Text;
            string text = String.Join("\r\n", lines);

            Settings settings = new Settings();
            // A new Settings is filled, so refused text leaves the caller's settings untouched;
            // for example, an empty timeout box fails the timeout check here.
            string res = settings.SetText(m_strPath, text);
            if (res != "OK")
            {
                // окно остается открытым
                m_Log.Log(res);
                MessageBox.Show(res, "Настройки", MessageBoxButtons.OK);
                return;
            }
            new_Settings = settings;
            strNewSettings = text;
            DialogResult = DialogResult.OK;
        }
    }
}
