using System;
using Modding.Graphs;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Flow
{
public sealed class NoteView : VisualElement
{
	/// The comment on the canvas: a coloured box, the words over its head and the handle to size it.

	public readonly GraphNote Note;

	readonly GraphCanvas _canvas;
	readonly VisualElement _head, _size, _dot;
	readonly Label _text;
	TextField _edit;
	Color _colour;

	public NoteView(GraphCanvas canvas, GraphNote note)
	{
		_canvas = canvas;
		Note = note;
		AddToClassList("f-note");

		_head = BenchLook.Box("f-note-head");
		_head.Add(new FlowIcon("note", 12f));
		_text = BenchLook.Text("", "f-note-text");
		_head.Add(_text);
		_head.tooltip = "Drag to move it and what is inside (Alt: the box alone) - double-click to write";
		Add(_head);

		_size = BenchLook.Box("f-size");
		_size.tooltip = "Drag to size it - double-click to fit it round what is inside";
		_size.RegisterCallback<PointerDownEvent>(e =>
		{
			// Only a left double-click fits the box; the press is stopped so nothing further along
			// handles it as well.
			if (e.clickCount == 2 && e.button == 0) { _canvas.FitNote(Note); e.StopPropagation(); }
		}, TrickleDown.TrickleDown);
		Add(_size);

		_dot = BenchLook.Box("f-point");
		_dot.tooltip = "Drag onto a node to point at it";
		Add(_dot);

		_head.RegisterCallback<PointerDownEvent>(e =>
		{
			if (e.clickCount == 2 && e.button == 0) { Edit(); e.StopPropagation(); }
		}, TrickleDown.TrickleDown);

		Colour(FlowLook.NoteColour(note.Colour));
		Place();
	}

	void Colour(Color c)
	{
		// Stored first because Edge reads it to build the border colour.
		_colour = c;
		/// A wash of the colour over the shell, the heading bar a stronger shade and the words
		/// set back from it - enough that the box reads at a glance without shouting over the
		/// nodes it sits on top of.
		style.backgroundColor = FlowLook.Mix(c, 0.09f, FlowLook.Panel);
		Edge(false);
		_head.style.backgroundColor = new Color(c.r, c.g, c.b, 0.14f);
		_head.style.color = c;
		_text.style.color = FlowLook.Mix(c, 0.55f, FlowLook.Text);
		_size.style.borderRightColor = _size.style.borderBottomColor = c;
		_dot.style.backgroundColor = c;
	}

	public void Place()
	{
		style.left = Note.X;
		style.top = Note.Y;
		style.width = Note.W;
		style.height = Note.H;
		Vector2 d = GraphDoc.NoteDot(Note) - new Vector2(Note.X, Note.Y);
		/// The dot draws one border wide off its own corner, so take that off it.
		_dot.style.left = d.x - 5f - 1f;
		_dot.style.top = d.y - 5f - 1f;
	}

	public void Refresh()
	{
		Colour(FlowLook.NoteColour(Note.Colour));
		Place();
		// An empty comment shows the word "Comment" and takes the "empty" class so it can be
		// styled as a placeholder.
		_text.text = string.IsNullOrEmpty(Note.Text) ? "Comment" : Note.Text;
		_text.EnableInClassList("empty", string.IsNullOrEmpty(Note.Text));
		// Colour has just set the border to the unselected shade, so the selection look has to be
		// put back after it.
		Lit(_canvas.Doc.Selected.Notes.Contains(Note));
	}

	public void Lit(bool on)
	{
		EnableInClassList("sel", on);
		Edge(on);
		/// The sizing grip goes with the selection.
		_size.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
	}

	void Edge(bool lit)
	{
		// Unselected borders sit at 45% opacity, selected ones at full.
		Color c = new Color(_colour.r, _colour.g, _colour.b, lit ? 1f : 0.45f);
		style.borderLeftColor = style.borderRightColor = style.borderBottomColor = style.borderTopColor = c;
	}

	public void Edit()
	{
		// While a field is already open this does nothing, so repeated double-clicks never stack a
		// second field.
		if (_edit != null) return;
		_edit = BenchLook.Field(Note.Text ?? "", _ => { }, true, false);
		_edit.AddToClassList("f-note-edit");
		_text.style.display = DisplayStyle.None;
		_head.Add(_edit);

		_edit.RegisterCallback<FocusOutEvent>(_ => Done());
		_edit.RegisterCallback<KeyDownEvent>(e =>
		{
			// Escape ends the edit the same way Return does, keeping what was typed. Shift+Return
			// falls through and goes into the text.
			if (e.keyCode == KeyCode.Escape || (e.keyCode == KeyCode.Return && !e.shiftKey))
			{
				e.StopPropagation();
				Done();
			}
		}, TrickleDown.TrickleDown);

		/// A frame has to pass before it will take the focus - it was not laid out when it
		/// turned up under the pointer.
		_edit.schedule.Execute(() =>
		{
			// Done may have run before this frame comes round, which leaves the field null.
			_edit?.Focus();
			_edit?.SelectAll();
		});
	}

	void Done()
	{
		// Done can be reached from both the key and the focus loss, so after the first call any
		// further call does nothing.
		if (_edit == null) return;
		// Only trailing line breaks are cut, so "a\nb\n" is saved as "a\nb".
		string live = ((BaseField<string>)_edit).value.TrimEnd('\n', '\r');
		_edit.RemoveFromHierarchy();
		_edit = null;
		_text.style.display = DisplayStyle.Flex;
		_canvas.Worded(Note, live);
	}
}
}
