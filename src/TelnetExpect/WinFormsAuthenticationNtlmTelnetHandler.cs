/*
 * NTLM authentication handler that asks the user with a Yes/No message box owned by the given
 * form.
 */
using System;
using System.Windows.Forms;

using TelnetExpect;

namespace TelnetExpect
{
    public class WinFormsAuthenticationNtlmTelnetHandler : AuthenticationNtlmTelnetHandler
    {
        public WinFormsAuthenticationNtlmTelnetHandler(Form owner) : this(owner, null) { }

        /// <summary>
        /// promptOrForce is passed to the base unchanged; the one-argument constructor passes null.
        /// </summary>
        public WinFormsAuthenticationNtlmTelnetHandler(Form owner, bool? promptOrForce)
            : base(promptOrForce)
        {
            if (owner == null)
                throw new ArgumentNullException("owner", "Need owner Form to display MessageBox on.");
            m_parent = owner;
        }

        Form m_parent;

        protected override bool Prompt(string message)
        {
            DialogResult rslt = DialogResult.None;
            EventHandler routn = delegate(object sender, EventArgs e)
            {
                rslt = MessageBox.Show(m_parent, message, "Authentication by NTLM (TNAP)", MessageBoxButtons.YesNo);
            };

            // Invoke runs the delegate on the form's UI thread and blocks until it finishes, so
            // rslt is set before the return. Any answer other than Yes counts as no.
            if (m_parent.InvokeRequired)
                m_parent.Invoke(routn);
            else
                routn(null, null);

            return (rslt == DialogResult.Yes);
        }
    }
}
