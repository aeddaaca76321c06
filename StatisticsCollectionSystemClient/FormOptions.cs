/*
 * Lets the user edit the statistics server URL and token in a fixed-size dialog whose two boxes
 * are prefilled from the Options given. OK, whether clicked or pressed with Enter, replaces
 * Options with a new object built from the boxes. Cancel, Escape or closing the window keeps the
 * instance that was passed in.
 */
using System;
using System.Windows.Forms;

namespace StatisticsCollectionSystemClient
{
	/// <summary>
	/// Dialog of the statistics collection options: the server URL and the API token. OK stores the
	/// boxes into Options and closes with DialogResult.OK; Cancel leaves Options as they were.
	/// </summary>
	public class FormOptions : Form
	{
		private readonly TextBox textBoxURL = new TextBox();
		private readonly TextBox textBoxToken = new TextBox();

		/// <summary>
		/// Only ButtonOK_Click replaces this, so after any other way of closing it still refers to
		/// the caller's own object.
		/// </summary>
		public Options Options { get; private set; }

		public FormOptions(Options options)
		{
			Options = options;

			Text = "Настройки сбора статистики";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = false;
			MaximizeBox = false;
			ClientSize = new System.Drawing.Size(420, 110);

			Controls.Add(new Label { Text = "URL", Left = 10, Top = 13, Width = 60 });
			textBoxURL.SetBounds(75, 10, 335, 20);
			textBoxURL.Text = options.URL;
			Controls.Add(textBoxURL);

			Controls.Add(new Label { Text = "Токен", Left = 10, Top = 43, Width = 60 });
			textBoxToken.SetBounds(75, 40, 335, 20);
			textBoxToken.Text = options.Token;
			Controls.Add(textBoxToken);

			Button buttonOK = new Button { Text = "OK", Left = 250, Top = 75, Width = 75, DialogResult = DialogResult.OK };
			buttonOK.Click += ButtonOK_Click;
			Controls.Add(buttonOK);
			Button buttonCancel = new Button { Text = "Отмена", Left = 335, Top = 75, Width = 75, DialogResult = DialogResult.Cancel };
			Controls.Add(buttonCancel);

			// AcceptButton routes Enter through buttonOK and so through ButtonOK_Click;
			// CancelButton makes Escape close the form with DialogResult.Cancel.
			AcceptButton = buttonOK;
			CancelButton = buttonCancel;
		}

		private void ButtonOK_Click(object sender, EventArgs e)
		{
			// A new object is built rather than editing the one passed in, so a later Cancel
			// cannot have changed it; the text is taken as typed, untrimmed and unchecked.
			Options = new Options { URL = textBoxURL.Text, Token = textBoxToken.Text };
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
