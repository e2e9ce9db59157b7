/*
 * Adds in-place editing to a WinForms ListBox by putting a hidden textbox and an optional "..."
 * button inside the list box and laying them over one item's rectangle. Assigning ListBox hooks
 * the list box's mouse, key and selection events. A second click on an already selected line, or
 * Enter, opens the editor. Tab, Up and Down commit the text and move to the neighbouring line,
 * Escape discards the edit, and leaving the textbox writes the text back into the item. The edited
 * index travels in the Tag of both embedded controls, and a null Tag means no edit is pending.
 * Commits raise ModifiedChanged with the old and new text, and with KeyNavigation on,
 * Ctrl+Insert/Delete/Up/Down insert, cut and move lines.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CYVANO.Windows.Forms
{
	[DefaultEvent("ButtonClick")]
	public class ListBoxExEdit : System.ComponentModel.Component
	{
		private System.ComponentModel.IContainer components;
		private TextBoxEx textBox;
		private ToolTip toolTip;
		private Button button;
		private ListBox listBox;

		/// <summary>
		/// Adding itself to the container lets the container dispose this component along with the
		/// form.
		/// </summary>
		public ListBoxExEdit(System.ComponentModel.IContainer container)
		{
			container.Add(this);
			this.InitializeComponent();
		}

		public ListBoxExEdit()
		{
			this.InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The components container owns the tooltip, so disposing it releases the tooltip too.
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();

			this.textBox = new TextBoxEx();
			this.button = new Button();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			// 
			// textBox
			// 
			this.textBox.Location = new System.Drawing.Point(13, 11);
			this.textBox.Name = "textBox";
			this.textBox.TabIndex = 0;
			this.textBox.Text = "";
			this.textBox.Visible = false;
			this.textBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox_KeyDown);
			this.textBox.Leave += new System.EventHandler(this.textBox_Leave);
			// 
			// button
			// 
			this.button.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.button.Location = new System.Drawing.Point(106, 11);
			this.button.Name = "button";
			this.button.Size = new System.Drawing.Size(30, 20);
			this.button.TabIndex = 0;
			this.button.TabStop = false;
			this.button.Text = "...";
			this.button.Visible = false;
			this.button.Click += new System.EventHandler(this.button_Click);
		}
		#endregion

		#region properties
		[Description("The listbox this extender works with. If the ListBox is not set, the extender has no function.")]
		public ListBox ListBox
		{
			get
			{
				return listBox;
			}
			// Detaches handlers and embedded controls from the previous list box before attaching
			// to the new one, so only one list box drives the editor; assigning null just
			// detaches.
			set
			{
				if (listBox != null)
				{
					listBox.MouseDown -= new System.Windows.Forms.MouseEventHandler(this.listBox_MouseDown);
					listBox.MouseMove -= new System.Windows.Forms.MouseEventHandler(this.listBox_MouseMove);
					listBox.KeyDown -= new System.Windows.Forms.KeyEventHandler(this.listBox_KeyDown);
					listBox.SelectedIndexChanged -= new System.EventHandler(this.listBox_SelectedIndexChanged);

					listBox.Controls.Remove(textBox);
					listBox.Controls.Remove(button);
				}
				listBox = value;
				if (listBox != null)
				{		
					listBox.MouseDown += new MouseEventHandler(listBox_MouseDown);
					listBox.MouseMove += new MouseEventHandler(listBox_MouseMove);
					listBox.KeyDown += new KeyEventHandler(this.listBox_KeyDown);
					listBox.SelectedIndexChanged += new System.EventHandler(this.listBox_SelectedIndexChanged);

					// As children of the list box, the textbox and button use its client
					// coordinates, which are the coordinates GetItemRectangle returns.
					listBox.Controls.Add(textBox);
					listBox.Controls.Add(button);
				}
			}
		}

		#region showTip
		private TipBehavior showTip = TipBehavior.LongLinesOnly;
		public enum TipBehavior
		{
			Never,
			Always,
			LongLinesOnly,
		}

		[Description("Indicates how tooltips are displayed")]
		[DefaultValue(TipBehavior.LongLinesOnly)]
		[Category("Behavior")]
		public TipBehavior ShowTip
		{
			get
			{
				return showTip;
			}
			set
			{
				showTip = value;
			}
		}
		#endregion

		/// <summary>
		/// Selection as it was before the current click, so a click can tell whether its line was
		/// already selected; -1 means none.
		/// </summary>
		private int previousSelectedIndex = -1;
		/// <summary>
		/// Item index the tooltip was last set for, with -1 for empty space, so moving within the
		/// same item leaves the tip alone.
		/// </summary>
		private int lastTipIndex = -1;

		#region displayButton
		private bool displayButton = false;
		[Category("Behavior")]
		[DefaultValue(false)]
		[Description("If true, a button will be showed while in edit mode.")]
		public bool DisplayButton
		{
			get
			{
				return displayButton;
			}
			set
			{
				displayButton = value;
			}
		}
		#endregion

		#region Button
		/// <summary>
		/// Content serialization makes the designer persist settings made on the embedded button
		/// itself.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("The embedded button that will show when the listbox is in editmode and DisplayButton is true")]
		public Button Button
		{
			get
			{
				return button;
			}
		}
		#endregion

		#region TextBox
		[Description("The embedded textbox that will show when the listbox is in editmode")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public TextBox TextBox
		{
			get
			{
				return textBox;
			}
		}
		#endregion

		#region KeyNavigation
		/// <summary>
		/// Tab, Shift+Tab, Escape and Enter are handled as command keys before KeyDown would see
		/// them; raising KeyDown here routes them to textBox_KeyDown, and returning true marks them
		/// processed.
		/// </summary>
		private class TextBoxEx : TextBox
		{
			protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
			{
				if (keyData == Keys.Tab || keyData == (Keys.Shift | Keys.Tab))
				{
					 this.OnKeyDown(new KeyEventArgs(keyData));
					return true;
				}

				if (keyData == Keys.Escape)
				{
					this.OnKeyDown(new KeyEventArgs(keyData));
					return true;
				}

				if (keyData == Keys.Enter)
				{
					this.OnKeyDown(new KeyEventArgs(keyData));
					return true;
				}

				return base.ProcessCmdKey (ref msg, keyData);
			}
		}

		private bool keyNavigation = false;

		[Category("Behavior")]
		[DefaultValue(false)]
		[Description("If true, the control handles navigation keys directly.")]
		public bool KeyNavigation
		{
			get
			{
				return keyNavigation;
			}
			set
			{
				keyNavigation = value;
			}
		}
		#endregion
		#endregion

		#region public functions

		#region line manipulation
		public void NewLine()
		{
			if (listBox == null)
				return;

			int index = listBox.SelectedIndex >= 0 ? listBox.SelectedIndex : 0;
			listBox.Items.Insert(index, "");
			listBox.SelectedIndex = index;

			DisplayEditBox(index);
		}

		/// <summary>
		/// The selection stays on the same index, which now holds the following line, or falls back
		/// to the new last line; cutting the only line sets it to -1.
		/// </summary>
		public void CutLine()
		{
			if (listBox == null)
				return;

			int index = listBox.SelectedIndex;
			if (index < 0)
				return;
			listBox.Items.RemoveAt(index);
			if (index >= listBox.Items.Count)
				listBox.SelectedIndex = listBox.Items.Count - 1;
			else
				listBox.SelectedIndex = index;
		}

		/// <summary>
		/// Inserting a copy two places down and removing the original shifts the line by one: in
		/// [A,B,C,D] with B at 1, Insert(3,B) gives [A,B,C,B,D] and RemoveAt(1) gives [A,C,B,D].
		/// The guard stops at the last line and on an empty list.
		/// </summary>
		public void MoveLineDown()
		{
			if (listBox == null)
				return;

			int index = listBox.SelectedIndex >= 0 ? listBox.SelectedIndex : 0;
			if (index + 2 > listBox.Items.Count)
				return;
			listBox.Items.Insert(index + 2, listBox.Items[index]);
			listBox.Items.RemoveAt(index);
			listBox.SelectedIndex = index + 1;
		}

		/// <summary>
		/// Inserting a copy above pushes the original to index+1, where it is removed: in [A,B,C]
		/// with C at 2 this gives [A,C,B,C], then [A,C,B]. Does nothing for the first line or with
		/// no selection.
		/// </summary>
		public void MoveLineUp()
		{
			if (listBox == null)
				return;

			int index = listBox.SelectedIndex;
			if (index < 1)
				return;
			listBox.Items.Insert(index - 1, listBox.Items[index]);
			listBox.Items.RemoveAt(index + 1);
			listBox.SelectedIndex = index - 1;
		}
		#endregion

		/// <summary>
		/// Needs an assigned list box, a valid index and a string item, as the item is cast to
		/// string. Tag is set before Focus so handlers triggered by focus see which line is being
		/// edited.
		/// </summary>
		public void DisplayEditBox(int index)
		{
			Rectangle r = listBox.GetItemRectangle(index);

			if (displayButton)
			{
				// With an item 200 wide and the 30-wide button, the textbox gets 170 and the
				// button sits at r.X + 170 with the textbox's height.
				textBox.Bounds = new Rectangle(r.X, r.Y, r.Width - button.Bounds.Width, r.Height);
			    button.Bounds = new Rectangle(r.X + textBox.Width, textBox.Bounds.Y,
			        button.Bounds.Width, textBox.Bounds.Height);
			}
			else
			    textBox.Bounds = r;

			button.Tag = textBox.Tag = index;
		    textBox.Text = (string) listBox.Items[index];
		    textBox.SelectionStart = textBox.Text.Length;
			textBox.Visible = true;
			button.Visible = displayButton;

			textBox.Focus();
		}

		#endregion

		#region private functions
		/// <summary>
		/// Called from both KeyDown handlers; acts only with KeyNavigation on and Ctrl without Alt
		/// or Shift. Moving focus to the list box first makes the textbox leave, which commits and
		/// hides the open edit before the line operation shifts item indexes.
		/// </summary>
		private void HandleCommonKeys(KeyEventArgs e)
		{
			if (!keyNavigation)
				return;

			if (e.KeyCode == Keys.Insert)
			{
				if (e.Control && !e.Alt && !e.Shift)
				{
					if (textBox.Visible)
						listBox.Focus();

					NewLine();
					e.Handled = true;
				}
			}
			else if (e.KeyCode == Keys.Delete)
			{
				if (e.Control && !e.Alt && !e.Shift)
				{
					if (textBox.Visible)
						listBox.Focus();

					CutLine();
					e.Handled = true;
				}
			}
			else if (e.KeyCode == Keys.Down)
			{
				if (e.Control && !e.Alt && !e.Shift)
				{
					if (textBox.Visible)
						listBox.Focus();

					MoveLineDown();
					e.Handled = true;
				}
			}
			else if (e.KeyCode == Keys.Up)
			{
				if (e.Control && !e.Alt && !e.Shift)
				{
					if (textBox.Visible)
						listBox.Focus();

					MoveLineUp();
					e.Handled = true;
				}
			}
		}
		#endregion

		#region events
		#region OnButtonClick
		/// <summary>
		/// Carries the editor's current, not yet committed text and the index of the line being
		/// edited.
		/// </summary>
		public class ButtonClickedEventArgs : EventArgs {
			public readonly string Text;
			public readonly int Index;


			public ButtonClickedEventArgs(string text, int index) {
				Text = text;
				Index = index;
			}
		}

		public delegate void ButtonClickedEventHandler(object sender, ButtonClickedEventArgs e);

		/// <summary>
		/// Backing delegate for ButtonClick; the explicit add/remove accessors only combine and
		/// remove handlers on it.
		/// </summary>
		private ButtonClickedEventHandler buttonClickHandler;

		[Category("Action")]
		[Description("Occurs when the embedded button is clicked.")]
		public event ButtonClickedEventHandler ButtonClick {
			add {
				buttonClickHandler += value;
			}
			remove {
				buttonClickHandler -= value;
			}
		}

		protected virtual void OnButtonClick(ButtonClickedEventArgs e) {
			if (buttonClickHandler != null) buttonClickHandler(this, e);
		}

		#endregion

		#region OnModifiedChanged
		/// <summary>
		/// OldText is the item before the commit and NewText the editor text written into it; the
		/// event is raised on each commit, even when both are equal.
		/// </summary>
		public class ModifiedChangedEventArgs : EventArgs {
			public readonly string OldText;
			public readonly string NewText;
			public readonly int Index;


			public ModifiedChangedEventArgs(string oldText, string newText, int index) {
				OldText = oldText;
				NewText = newText;
				Index = index;
			}
		}

		public delegate void ModifiedChangedEventHandler(object sender, ModifiedChangedEventArgs e);

		private ModifiedChangedEventHandler modifiedChangedHandler;

		[Description("Event fired when the value of the embedded textbox is changed.")]
		[Category("Property Changed")]
		public event ModifiedChangedEventHandler ModifiedChanged {
			add {
				modifiedChangedHandler += value;
			}
			remove {
				modifiedChangedHandler -= value;
			}
		}

		protected virtual void OnModifiedChanged(ModifiedChangedEventArgs e) {
			if (modifiedChangedHandler != null) modifiedChangedHandler(this, e);
		}

		#endregion

		#region takeover events

		private void listBox_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// IndexFromPoint gives -1 below the last item, so such clicks never open the editor.
			int index = listBox.IndexFromPoint(e.X, e.Y);
			// The editor opens only when the clicked line was selected before this click. A first
			// click selects a line, and a later click on the same line edits it.
			if (index >= 0 && index == previousSelectedIndex)
				DisplayEditBox(index);
			previousSelectedIndex = listBox.SelectedIndex;
		}

		private void listBox_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Tooltips are not updated while an edit is open, since the textbox covers the line.
			if (this.showTip == TipBehavior.Never)
				return;

			if (textBox.Visible)
				return;

			int index = listBox.IndexFromPoint(e.X, e.Y);

			if (index == lastTipIndex)
				return;

			lastTipIndex = index;

			string s = null;
			
			if (index >= 0)
			{
				s = listBox.Items[index].ToString();

				if (showTip == TipBehavior.LongLinesOnly)
				{
					Graphics g = listBox.CreateGraphics();

					// An extra "X" serves as a margin: if the text measures 180 plus about 8 for
					// the X against a list 200 wide, it fits and no tip is shown.
					int sw = (int) g.MeasureString(s + "X", listBox.Font).Width;
					g.Dispose();
					if (sw < listBox.Width)
						s = null;
				}
			}
			
			toolTip.Active = false;
			toolTip.SetToolTip(listBox, s);
			toolTip.Active = true;
		}

		// keynavigation of the listbox
		private void listBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Plain Enter on a selected line opens the editor; every other key, including Enter
			// with modifiers, goes to HandleCommonKeys.
			if (e.KeyCode == Keys.Enter && !e.Alt && !e.Control && !e.Shift && listBox.SelectedIndex >= 0)
			{
				DisplayEditBox(listBox.SelectedIndex);
				e.Handled = true;
			}
			if (!e.Handled)
				HandleCommonKeys(e);
		}

		private void listBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// A click changes the selection before listBox_MouseDown runs, so a change made while
			// a mouse button is down is recorded there, after the check.
			if (Control.MouseButtons == MouseButtons.None)
				previousSelectedIndex = listBox.SelectedIndex;
		}

		// keynavigation of the textbox
		private void textBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
			{
				// Clearing Tag before giving focus away makes textBox_Leave hide the editor
				// without writing the text back, so the edit is discarded.
				if (!e.Alt && !e.Control && !e.Shift)
				{
					button.Tag = textBox.Tag = null;

					listBox.Focus();

					e.Handled = true;
				}
			}
			else if (e.KeyCode == Keys.Enter)
			{
				if (!e.Alt && !e.Control && !e.Shift)
				{
					// Giving focus to the list box runs textBox_Leave, which writes the text back
					// and raises ModifiedChanged.
					listBox.Focus();

					e.Handled = true;
				}
			}
			else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Tab)
			{
				// Control is excluded here, so Ctrl+Up and Ctrl+Down fall through to
				// HandleCommonKeys; Shift is allowed so Shift+Tab moves backwards.
				if (!e.Alt && !e.Control)
				{
					// get direction
					bool backwards =
						e.KeyCode == Keys.Up || (e.KeyCode == Keys.Tab && e.Shift);

					// get origional value from tag
					int index = (int) textBox.Tag;
					string oldText = (string) listBox.Items[index];

					// set it to the new value
					listBox.Items[index] = textBox.Text;
					// and trigger the modified event
					OnModifiedChanged(new ModifiedChangedEventArgs(oldText, textBox.Text, index));

					// calculate the new index
					index = index + (backwards ? -1 : 1);
					// Moving wraps: with 5 lines, forward from index 4 goes to 0 and backward from
					// 0 goes to 4.
					if (index >= listBox.Items.Count)
						index = 0;
					if (index < 0)
						index = listBox.Items.Count - 1;

					// Setting the selection with no mouse button down also updates
					// previousSelectedIndex through listBox_SelectedIndexChanged.
					listBox.SelectedIndex = index;

					DisplayEditBox(index);

					e.Handled = true;
				}
			}
			if (!e.Handled)
				HandleCommonKeys(e);
		}

		private void textBox_Leave(object sender, System.EventArgs e)
		{
			// A non-null Tag means an edit is pending; it is null after Escape or after this
			// handler has already committed.
			if (textBox.Tag != null)
			{
				// dont hide the textbox if the button is displayed
				if (button.Visible)
				{
					// Focus moving to the button must not close the edit, so the editor stays open
					// while the pointer is over the visible button; button_Click gives focus back
					// to the textbox.
					if (button.Bounds.Contains(listBox.PointToClient(System.Windows.Forms.Cursor.Position)))
						return;
				}

					button.Visible = textBox.Visible = false;
					// get the index from the tag
					int index = (int) textBox.Tag;
					// get the original string
					string oldText = (string) listBox.Items[index];

					// set the resulting value
					listBox.Items[index] = textBox.Text;

					// and raise the modified event
					OnModifiedChanged(new ModifiedChangedEventArgs(oldText, textBox.Text, index));

					textBox.Tag = null;
				return;
			}

			button.Visible = textBox.Visible = false;
		}

		private void button_Click(object sender, System.EventArgs e)
		{
			// The button shares the textbox's Tag, so a null Tag means no line is being edited and
			// the click is ignored.
			if (((Control)sender).Tag == null)
				return;

			int index = (int) ((Control)sender).Tag;
			OnButtonClick(new ButtonClickedEventArgs(textBox.Text, index));

			textBox.Focus();
		}
		#endregion

		#endregion

	}
}
