/*
 * Shows one reference as a button-like field: a thumbnail, a title and a chevron. Setting Value
 * looks the written string up through PickSources.Find and redraws the face for a found, unknown
 * or empty value. A click opens PickerView under the field. The chosen thing, or the typed text,
 * is then written back through Value and passed to the set callback.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench.Pick
{
    /// <summary>
    /// One reference, as the table and the inspector show it: a small
    /// face and its name, behind a button.
    /// </summary>
    public sealed class PickField : VisualElement
    {
        readonly PickWant _want;
        readonly Action<string> _set;
        readonly VisualElement _thumb;
        readonly VisualElement _root;
        readonly Label _text;
        /// <summary>
        /// The draft label exists only while the current value resolves to a draft, and every Value
        /// set removes it.
        /// </summary>
        Label _note;
        string _value;

        public PickField(VisualElement root, PickWant want, string value, Action<string> set, bool small = false)
        {
            _root = root;
            _want = want;
            _set = set;

            AddToClassList("k-field");
            AddToClassList("nodrag");
            EnableInClassList("sm", small);

            _thumb = BenchLook.Box("k-thumb");
            Add(_thumb);
            _text = BenchLook.Text("", "grow", "k-field-text");
            Add(_text);
            Add(new Icon("chev", 12f));

            // Stopping propagation keeps the click from also reaching whatever holds the field.
            RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Open(); });
            // The pointer stays with the field, not the row under it.
            RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            // This goes through the property so the first face is drawn, and so must come after
            // _thumb and _text exist.
            Value = value;
        }

        /// <summary>The WRITTEN form - what the model stores and what saves.</summary>
        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                // Both the child icon and the background picture are cleared, so the previous
                // value's look never lingers.
                _thumb.Clear();
                _thumb.style.backgroundImage = StyleKeyword.Null;
                // Null or empty skips the lookup; p is then null for both an empty and an unknown
                // value, and the flags below tell them apart.
                var p = string.IsNullOrEmpty(value) ? null : PickSources.Find(_want, value);
                EnableInClassList("empty", string.IsNullOrEmpty(value));
                EnableInClassList("unknown", !string.IsNullOrEmpty(value) && p == null);
                _note?.RemoveFromHierarchy(); _note = null;
                if (p != null)
                {
                    _text.text = p.Title;
                    // Things not from Ours get a second tooltip line naming their section.
                    tooltip = _want.Write(p) + (p.From != PickFrom.Ours ? "\n" + PickSearch.Section(p, PickSources.ModTitle) : "");
                    if (Drafts.Of(p))
                    {
                        _note = BenchLook.Text("not released yet", "b-draft");
                        Insert(IndexOf(_text) + 1, _note);
                    }
                    if (p.Picture != null) PickerView.Show(_thumb, p);
                    else _thumb.Add(new Icon(PickerView.KindIcon(p.Kind), 12f));
                }
                else
                {
                    // An empty value reads as "Pick " plus the noun, such as "Pick an item"; an
                    // unknown one shows its raw text.
                    _text.text = string.IsNullOrEmpty(value) ? "Pick " + _want.Noun : value;
                    tooltip = string.IsNullOrEmpty(value) ? null : "Not found: " + value;
                    // The empty case uses the first wanted kind's icon, so Kinds must not be
                    // empty.
                    _thumb.Add(new Icon(string.IsNullOrEmpty(value) ? PickerView.KindIcon(_want.Kinds[0]) : "x", 12f));
                }
            }
        }

        void Open() => PickerView.Open(_root, this, _want, _value, (p, typed) =>
        {
            // Picking "None" passes null for both arguments, so v is null and the field turns
            // empty.
            var v = p != null ? _want.Write(p) : typed;
            Value = v;
            _set(v);
        });
    }
}
