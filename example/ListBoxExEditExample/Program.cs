/*
 * Builds a form filled by a ListBox of four sample lines, attaches a ListBoxExEdit with its Ctrl
 * shortcuts and side button turned on, and runs the form until it closes, printing each commit and
 * each button press to standard output.
 */
using System;
using System.Windows.Forms;

namespace CYVANO.Windows.Forms.Example
{
	// Hosts a ListBoxExEdit on a list and writes its events to standard output.
	public class Program
	{
		[STAThread]
		public static void Main()
		{
			Form form = new Form();
			form.Text = "ListBoxExEdit example";

			ListBox listBox = new ListBox();
			listBox.Dock = DockStyle.Fill;
			listBox.Items.AddRange(new object[]
			{
				"Click a selected line or press Enter to edit it",
				"Ctrl+Insert inserts a line, Ctrl+Delete cuts it",
				"Ctrl+Up and Ctrl+Down move a line",
				"This line is longer than the list is wide, so pointing at it shows all of it in a tooltip",
			});
			form.Controls.Add(listBox);

			ListBoxExEdit listBoxExEdit = new ListBoxExEdit();
			// The editor works on whatever list it is given here; setting this puts its text box
			// and button onto that list.
			listBoxExEdit.ListBox = listBox;
			// Without this, the Ctrl shortcuts named in the sample lines do nothing.
			listBoxExEdit.KeyNavigation = true;
			listBoxExEdit.DisplayButton = true;
			listBoxExEdit.ModifiedChanged += new ListBoxExEdit.ModifiedChangedEventHandler(listBoxExEdit_ModifiedChanged);
			listBoxExEdit.ButtonClick += new ListBoxExEdit.ButtonClickedEventHandler(listBoxExEdit_ButtonClick);

			Application.Run(form);
		}

		private static void listBoxExEdit_ModifiedChanged(object sender, ListBoxExEdit.ModifiedChangedEventArgs e)
		{
			// The texts are quoted so an empty line shows as ''.
			Console.WriteLine("ModifiedChanged {0}: '{1}' -> '{2}'", e.Index, e.OldText, e.NewText);
		}

		private static void listBoxExEdit_ButtonClick(object sender, ListBoxExEdit.ButtonClickedEventArgs e)
		{
			Console.WriteLine("ButtonClick {0}: '{1}'", e.Index, e.Text);
		}
	}
}
