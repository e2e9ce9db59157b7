/*
 * Checks ListBoxExEdit end to end with xUnit: every test starts from a fresh list of "one", "two",
 * "three" with an editor attached and each ModifiedChanged recorded. The helpers call Control's
 * protected On* handlers by reflection and pump the message loop after each, so the editor has
 * reacted before a test asserts. The tests cover moving the editor between lists, opening,
 * committing and discarding edits, wrapping moves between rows, inserting, cutting and moving
 * lines with their end cases, Ctrl shortcuts gated by KeyNavigation, the side button's layout and
 * event, and the three tooltip modes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CYVANO.Windows.Forms.Tests
{
	// Each test joins a real ListBox on a shown Form to a ListBoxExEdit, as a program does, and
	// raises the list's and the editor's own key, mouse and focus events.
	public class ListBoxExEditTests : IDisposable
	{
		private Form form;
		private ListBox list;
		private ListBoxExEdit edit;
		/// <summary>
		/// Keeps each raised ModifiedChanged in order, so a test can check how many commits
		/// happened and at which rows; an empty list means nothing was committed.
		/// </summary>
		private List<ListBoxExEdit.ModifiedChangedEventArgs> modified = new List<ListBoxExEdit.ModifiedChangedEventArgs>();

		public ListBoxExEditTests()
		{
			this.form = new Form();
			this.list = new ListBox();
			this.list.Dock = DockStyle.Fill;
			this.list.Items.AddRange(new object[] { "one", "two", "three" });
			this.form.Controls.Add(this.list);
			this.edit = new ListBoxExEdit();
			this.edit.ListBox = this.list;
			this.edit.ModifiedChanged += (s, e) => this.modified.Add(e);
			// Showing the form and pumping messages makes the list visible and gives it real rows
			// before any test measures, focuses or clicks them.
			this.form.Show();
			Application.DoEvents();
		}

		public void Dispose()
		{
			this.form.Dispose();
			this.edit.Dispose();
		}

		/// <summary>
		/// Looks up the protected On* method on Control by name and invokes it, which raises the
		/// matching event as real input would, then pumps messages so focus changes settle. A
		/// misspelled name makes GetMethod return null and the call throw.
		/// </summary>
		private static void Raise(Control control, string method, EventArgs e)
		{
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
			Application.DoEvents();
		}

		private static void Key(Control control, Keys keys)
		{
			// Only KeyDown is raised; no KeyPress or KeyUp follows it.
			Raise(control, "OnKeyDown", new KeyEventArgs(keys));
		}

		private void Mouse(string method, Point p)
		{
			// A move carries no button, so it reads as hovering; down and up use the left button,
			// with one click and no wheel delta.
			MouseButtons button = method == "OnMouseMove" ? MouseButtons.None : MouseButtons.Left;
			Raise(this.list, method, new MouseEventArgs(button, 1, p.X, p.Y, 0));
		}

		private Point Row(int index)
		{
			// The point is two pixels inside the row's top-left corner, so it falls on that row
			// and not on its edge; a row at (0, 13) gives (2, 15).
			Rectangle r = this.list.GetItemRectangle(index);
			return new Point(r.X + 2, r.Y + 2);
		}

		private string[] Lines
		{
			// The cast throws if any item is not a string.
			get { return this.list.Items.Cast<string>().ToArray(); }
		}

		private string Tip
		{
			get
			{
				// The tip text can only be read from the editor's private ToolTip, so the field is
				// fetched by reflection; renaming the field breaks this lookup.
				ToolTip tip = (ToolTip) typeof(ListBoxExEdit).GetField("toolTip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.edit);
				return tip.GetToolTip(this.list);
			}
		}

		private void Edit(int index, string text)
		{
			// Selects the row before opening the editor on it, then replaces the text without
			// committing; each test decides whether to commit or discard.
			this.list.SelectedIndex = index;
			this.edit.DisplayEditBox(index);
			Application.DoEvents();
			this.edit.TextBox.Text = text;
		}

		[Fact]
		public void SettingListBoxMovesTheEditorAndItsHooksToTheNewList()
		{
			// Assigning ListBox in the constructor has already parented both controls onto the
			// list.
			Assert.Same(this.list, this.edit.TextBox.Parent);
			Assert.Same(this.list, this.edit.Button.Parent);

			ListBox other = new ListBox();
			other.Items.Add("other");
			this.form.Controls.Add(other);
			this.edit.ListBox = other;
			Assert.Same(other, this.edit.TextBox.Parent);

			this.list.SelectedIndex = 0;
			other.SelectedIndex = 0;
			// Enter on the old list must do nothing now, showing its key hook went with the
			// reassignment.
			Key(this.list, Keys.Enter);
			Assert.False(this.edit.TextBox.Visible);

			Key(other, Keys.Enter);
			Assert.True(this.edit.TextBox.Visible);
			Assert.Equal("other", this.edit.TextBox.Text);

			// Clearing ListBox detaches the editor's controls from any list.
			this.edit.ListBox = null;
			Assert.Null(this.edit.TextBox.Parent);
		}

		[Fact]
		public void ASecondClickOnTheSelectedLineOpensTheEditorOverItsRow()
		{
			// .NET selects the clicked line, with the button down, before it raises MouseDown;
			// Mono's own button state is set to show that order here.
			FieldInfo buttons = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("MouseState", BindingFlags.NonPublic | BindingFlags.Static);
			buttons.SetValue(null, MouseButtons.Left);
			this.list.SelectedIndex = 0;
			Mouse("OnMouseDown", Row(0));
			// Restored at once so the later clicks are seen with no button held.
			buttons.SetValue(null, MouseButtons.None);
			Assert.False(this.edit.TextBox.Visible);

			// Clicking row 1 while row 0 is selected only selects row 1.
			Mouse("OnMouseDown", Row(1));
			Mouse("OnMouseUp", Row(1));
			Assert.Equal(1, this.list.SelectedIndex);
			Assert.False(this.edit.TextBox.Visible);

			// A second click on the selected row opens the editor: it takes focus, holds the row's
			// text with the caret after its three characters and covers the row exactly, while the
			// button stays hidden since DisplayButton is off.
			Mouse("OnMouseDown", Row(1));
			Assert.True(this.edit.TextBox.Visible);
			Assert.True(this.edit.TextBox.Focused);
			Assert.Equal("two", this.edit.TextBox.Text);
			Assert.Equal(3, this.edit.TextBox.SelectionStart);
			Rectangle r = this.list.GetItemRectangle(1);
			Assert.Equal(r.Location, this.edit.TextBox.Location);
			Assert.Equal(r.Width, this.edit.TextBox.Width);
			Assert.False(this.edit.Button.Visible);
		}

		[Fact]
		public void EnterOnTheListOpensAndEnterInTheEditorCommits()
		{
			this.list.SelectedIndex = 2;
			Key(this.list, Keys.Enter);
			Assert.True(this.edit.TextBox.Visible);

			this.edit.TextBox.Text = "THREE";
			// Enter writes the text back into the list and raises exactly one ModifiedChanged with
			// the row, old and new text.
			Key(this.edit.TextBox, Keys.Enter);

			Assert.False(this.edit.TextBox.Visible);
			Assert.Equal(new[] { "one", "two", "THREE" }, Lines);
			ListBoxExEdit.ModifiedChangedEventArgs e = Assert.Single(this.modified);
			Assert.Equal("three", e.OldText);
			Assert.Equal("THREE", e.NewText);
			Assert.Equal(2, e.Index);
		}

		[Fact]
		public void EscapeDiscardsTheTypedText()
		{
			Edit(1, "typed");
			// Escape closes the editor, leaving the list unchanged and raising no event.
			Key(this.edit.TextBox, Keys.Escape);

			Assert.False(this.edit.TextBox.Visible);
			Assert.Equal(new[] { "one", "two", "three" }, Lines);
			Assert.Empty(this.modified);
		}

		[Fact]
		public void DownCommitsAndOpensTheNextLine()
		{
			Edit(0, "ONE");
			// Down commits row 0, selects row 1 and reopens the editor with that row's text.
			Key(this.edit.TextBox, Keys.Down);

			Assert.Equal(new[] { "ONE", "two", "three" }, Lines);
			Assert.Equal(0, Assert.Single(this.modified).Index);
			Assert.Equal(1, this.list.SelectedIndex);
			Assert.True(this.edit.TextBox.Visible);
			Assert.Equal("two", this.edit.TextBox.Text);
		}

		[Fact]
		public void MovingWhileEditingWrapsAtBothEnds()
		{
			Edit(2, "THREE");
			// Tab from the last row commits it and wraps to row 0; Shift+Tab from row 0 wraps back
			// to row 2, which now holds the committed text.
			Key(this.edit.TextBox, Keys.Tab);
			Assert.Equal(0, this.list.SelectedIndex);
			Assert.Equal("one", this.edit.TextBox.Text);

			Key(this.edit.TextBox, Keys.Shift | Keys.Tab);
			Assert.Equal(2, this.list.SelectedIndex);
			Assert.Equal("THREE", this.edit.TextBox.Text);

			// Tab then Up is the round trip 2 to 0 to 2; each move commits the row it leaves even
			// when unchanged, so the recorded rows are 2, 0, 2, 0.
			Key(this.edit.TextBox, Keys.Tab);
			Key(this.edit.TextBox, Keys.Up);
			Assert.Equal(2, this.list.SelectedIndex);
			Assert.Equal(new[] { 2, 0, 2, 0 }, this.modified.Select(e => e.Index));
		}

		[Fact]
		public void LineCallsInsertCutAndMoveTheSelectedLine()
		{
			// With no row selected, NewLine puts an empty line at index 0, selects it and opens
			// the editor on it.
			this.edit.NewLine();
			Assert.Equal(new[] { "", "one", "two", "three" }, Lines);
			Assert.Equal(0, this.list.SelectedIndex);
			Assert.True(this.edit.TextBox.Visible);
			// Escape closes the editor but keeps the inserted empty line, which CutLine then
			// removes, leaving row 0 selected.
			Key(this.edit.TextBox, Keys.Escape);

			this.edit.CutLine();
			Assert.Equal(new[] { "one", "two", "three" }, Lines);
			Assert.Equal(0, this.list.SelectedIndex);

			// The move calls swap the selected row with its neighbour and keep it selected, so
			// "one" goes to 1 and then back to 0.
			this.edit.MoveLineDown();
			Assert.Equal(new[] { "two", "one", "three" }, Lines);
			Assert.Equal(1, this.list.SelectedIndex);

			this.edit.MoveLineUp();
			Assert.Equal(new[] { "one", "two", "three" }, Lines);
			Assert.Equal(0, this.list.SelectedIndex);
		}

		[Fact]
		public void TheFirstLineNeverMovesUpAndTheLastNeverDown()
		{
			this.list.SelectedIndex = 0;
			this.edit.MoveLineUp();
			this.list.SelectedIndex = 2;
			this.edit.MoveLineDown();

			// Both end cases leave the lines as they were, and the selection stays where it was
			// last set.
			Assert.Equal(new[] { "one", "two", "three" }, Lines);
			Assert.Equal(2, this.list.SelectedIndex);
		}

		[Fact]
		public void CuttingTheLastLineSelectsTheNewLastOrNone()
		{
			this.list.SelectedIndex = 2;
			this.edit.CutLine();
			Assert.Equal(new[] { "one", "two" }, Lines);
			// Cutting the last row selects the new last row; cutting the only row leaves the list
			// empty with no selection (-1).
			Assert.Equal(1, this.list.SelectedIndex);

			this.list.Items.RemoveAt(1);
			this.list.SelectedIndex = 0;
			this.edit.CutLine();
			Assert.Empty(Lines);
			Assert.Equal(-1, this.list.SelectedIndex);
		}

		[Fact]
		public void LineCallsWithNoListDoNothing()
		{
			this.list.SelectedIndex = 1;
			this.edit.ListBox = null;

			this.edit.NewLine();
			this.edit.CutLine();
			this.edit.MoveLineUp();
			this.edit.MoveLineDown();

			// With the editor detached these calls leave the list alone, even though a row is
			// selected.
			Assert.Equal(new[] { "one", "two", "three" }, Lines);
		}

		[Fact]
		public void ShortcutsWorkFromTheListAndFromTheEditor()
		{
			this.edit.KeyNavigation = true;
			this.list.SelectedIndex = 0;
			// Ctrl+Down moves row 0 down and keeps it selected, so Ctrl+Delete then cuts "one"
			// from row 1.
			Key(this.list, Keys.Control | Keys.Down);
			Assert.Equal(new[] { "two", "one", "three" }, Lines);
			Key(this.list, Keys.Control | Keys.Delete);
			Assert.Equal(new[] { "two", "three" }, Lines);

			Edit(1, "THREE");
			// Ctrl+Up in the editor commits row 1, moves it up to row 0 and closes the editor.
			Key(this.edit.TextBox, Keys.Control | Keys.Up);
			Assert.Equal(new[] { "THREE", "two" }, Lines);
			Assert.Equal(1, Assert.Single(this.modified).Index);
			Assert.False(this.edit.TextBox.Visible);

			// Ctrl+Insert from the list adds an empty line above selected row 0 and opens the
			// editor on it.
			Key(this.list, Keys.Control | Keys.Insert);
			Assert.Equal(new[] { "", "THREE", "two" }, Lines);
			Assert.True(this.edit.TextBox.Visible);
		}

		[Fact]
		public void ShortcutsDoNothingWithoutKeyNavigation()
		{
			this.list.SelectedIndex = 0;
			Key(this.list, Keys.Control | Keys.Down);
			Key(this.list, Keys.Control | Keys.Delete);
			Key(this.list, Keys.Control | Keys.Insert);
			Edit(1, "two");
			Key(this.edit.TextBox, Keys.Control | Keys.Up);

			// KeyNavigation was never turned on here, so neither the list nor the editor reacts to
			// the shortcuts and the editor stays open.
			Assert.Equal(new[] { "one", "two", "three" }, Lines);
			Assert.True(this.edit.TextBox.Visible);
		}

		[Fact]
		public void TheButtonStandsBesideTheEditorAndReportsItsText()
		{
			List<ListBoxExEdit.ButtonClickedEventArgs> clicks = new List<ListBoxExEdit.ButtonClickedEventArgs>();
			this.edit.ButtonClick += (s, e) => clicks.Add(e);
			this.edit.DisplayButton = true;
			Edit(1, "typed");

			Rectangle r = this.list.GetItemRectangle(1);
			Assert.True(this.edit.Button.Visible);
			// With the button shown, the text box gives up the button's width and the button sits
			// at the row's right end; a row 200 wide with a button 20 wide leaves a text box 180
			// wide and puts the button at r.X + 180.
			Assert.Equal(r.Width - this.edit.Button.Width, this.edit.TextBox.Width);
			Assert.Equal(r.X + this.edit.TextBox.Width, this.edit.Button.Left);
			Assert.Equal(r.Y, this.edit.Button.Top);

			// A click first takes focus to the button with the pointer over it.
			Cursor.Position = this.edit.Button.PointToScreen(new Point(5, 5));
			this.edit.Button.Focus();
			Application.DoEvents();
			this.edit.Button.PerformClick();
			Application.DoEvents();

			// The event carries the unsaved typed text and its row, and focus then returns to the
			// still-open editor.
			ListBoxExEdit.ButtonClickedEventArgs click = Assert.Single(clicks);
			Assert.Equal("typed", click.Text);
			Assert.Equal(1, click.Index);
			Assert.True(this.edit.TextBox.Visible);
			Assert.True(this.edit.TextBox.Focused);
		}

		[Fact]
		public void TooltipsFollowThePointerOverTheLines()
		{
			this.edit.ShowTip = ListBoxExEdit.TipBehavior.Always;
			Mouse("OnMouseMove", Row(1));
			// With Always, hovering a row tips its full text.
			Assert.Equal("two", Tip);

			Rectangle last = this.list.GetItemRectangle(2);
			// A point below the last row hits no line, so the tip is cleared.
			Mouse("OnMouseMove", new Point(2, last.Bottom + 10));
			Assert.True(string.IsNullOrEmpty(Tip));

			Edit(0, "one");
			// Hovering the row being edited shows no tip.
			Mouse("OnMouseMove", Row(0));
			Assert.True(string.IsNullOrEmpty(Tip));
		}

		[Fact]
		public void LongLinesOnlyTipsLinesWiderThanTheListAndNeverTipsNone()
		{
			// Row 2 becomes 200 W's so it overflows the list's width while row 1 stays short.
			this.list.Items[2] = new string('W', 200);
			this.edit.ShowTip = ListBoxExEdit.TipBehavior.Never;
			Mouse("OnMouseMove", Row(2));
			Assert.True(string.IsNullOrEmpty(Tip));

			this.edit.ShowTip = ListBoxExEdit.TipBehavior.LongLinesOnly;
			Mouse("OnMouseMove", Row(1));
			Assert.True(string.IsNullOrEmpty(Tip));
			Mouse("OnMouseMove", Row(2));
			Assert.Equal(this.list.Items[2], Tip);
		}
	}
}
