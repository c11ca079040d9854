/*
 * Modal sign-in dialog that runs the server calls on a thread-pool thread and applies the outcome
 * on the UI thread through BeginInvoke. The first submit calls Api.Login; if the server asks for a
 * second factor, the email and password boxes lock, the code box appears, and the next submit
 * calls Api.Mfa instead. Once no code is pending, Api.CreateToken stores the device token and the
 * dialog closes with OK. On any error the message shows in the red label and the dialog stays open
 * for another try.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DranoNia.InstallerPro
{
    /// <summary>
    /// Login med dranonia.dk-kontoen, med tofaktor-kode hvis kontoen kræver det.
    /// </summary>
    class LoginForm : Form
    {
        readonly Api api;
        readonly TextBox email, password, code;
        readonly Label codeLabel, err;
        readonly Button ok;
        /// <summary>
        /// Turns true once the server asks for a code and is never reset, so every later submit
        /// goes to Mfa.
        /// </summary>
        bool mfaStep;

        /// <summary>
        /// Trimmed, matching the value that was sent to Login.
        /// </summary>
        public string Email { get { return email.Text.Trim(); } }

        public LoginForm(Api api, string lastEmail)
        {
            this.api = api;
            Text = "Log ind – Installer & Updater Pro";
            Font = new Font("Segoe UI", 9.75f);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 330);

            Label head = new Label { Text = "Log ind med din DranoNia-konto", Font = new Font("Segoe UI Semibold", 12f), AutoSize = true, Location = new Point(18, 16) };
            Label sub = new Label { Text = "Pro kræver en licens til Installer & Updater Pro. Uden licens kan du stadig scanne pc'en.", Location = new Point(20, 46), Size = new Size(360, 36), ForeColor = SystemColors.GrayText };
            Label emailLabel = new Label { Text = "E-mail", Location = new Point(20, 88), AutoSize = true };
            email = new TextBox { Location = new Point(20, 108), Size = new Size(360, 26), Text = lastEmail ?? "" };
            Label passwordLabel = new Label { Text = "Adgangskode", Location = new Point(20, 142), AutoSize = true };
            password = new TextBox { Location = new Point(20, 162), Size = new Size(360, 26), UseSystemPasswordChar = true };
            codeLabel = new Label { Text = "Kode fra din authenticator-app (6 cifre) eller en gendannelseskode", Location = new Point(20, 196), Size = new Size(360, 20), Visible = false };
            code = new TextBox { Location = new Point(20, 218), Size = new Size(160, 26), Visible = false, MaxLength = 20 };
            err = new Label { Location = new Point(20, 250), Size = new Size(360, 36), ForeColor = Color.Firebrick };
            LinkLabel reg = new LinkLabel { Text = "Opret gratis konto", AutoSize = true, Location = new Point(20, 294) };
            // Opens the register page under the same Site the API uses.
            reg.LinkClicked += delegate { Process.Start(api.Site + "register.html"); };
            ok = new Button { Text = "Log ind", Location = new Point(200, 288), Size = new Size(88, 30) };
            Button cancel = new Button { Text = "Annullér", DialogResult = DialogResult.Cancel, Location = new Point(292, 288), Size = new Size(88, 30) };
            ok.Click += delegate { Submit(); };
            // Enter runs Submit through the OK button, and Esc closes the dialog with Cancel.
            AcceptButton = ok; CancelButton = cancel;
            Controls.AddRange(new Control[] { head, sub, emailLabel, email, passwordLabel, password, codeLabel, code, err, reg, ok, cancel });
            MainForm.NoMnemonic(this);

            // With a prefilled email the cursor starts in the password box.
            Shown += delegate { (email.Text.Length > 0 ? password : email).Focus(); };
        }

        void Submit()
        {
            err.Text = "";
            // Values are read on the UI thread, so the worker never touches controls.
            string e = email.Text.Trim(), p = password.Text, c = code.Text.Trim();
            if (!mfaStep && (e.Length == 0 || p.Length == 0)) { err.Text = "Skriv e-mail og adgangskode."; return; }
            if (mfaStep && c.Length == 0) { err.Text = "Skriv koden fra din authenticator-app."; return; }
            // A disabled OK button ignores Enter too, so a second request cannot start while one
            // runs.
            ok.Enabled = false; UseWaitCursor = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null; bool needMfa = false;
                try
                {
                    // After a successful Mfa, needMfa stays false, so CreateToken follows.
                    if (!mfaStep) needMfa = api.Login(e, p);
                    else api.Mfa(c);
                    if (!needMfa) api.CreateToken();
                }
                catch (Exception ex) { error = ex.Message; }
                // Control changes must happen on the UI thread, hence the marshal back.
                BeginInvoke((Action)delegate
                {
                    ok.Enabled = true; UseWaitCursor = false;
                    if (error != null) { err.Text = error; return; }
                    if (needMfa)
                    {
                        mfaStep = true;
                        // The login fields lock because the code step reuses the session that
                        // Login started.
                        email.Enabled = password.Enabled = false;
                        codeLabel.Visible = code.Visible = true;
                        code.Focus();
                        return;
                    }
                    // Logged only after the token is stored.
                    Log.Write("Logget ind som " + e);
                    DialogResult = DialogResult.OK; Close();
                });
            });
        }
    }
}
