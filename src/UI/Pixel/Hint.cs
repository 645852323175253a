using Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace UI.Pixel
{
    /// <summary>
    /// One button prompt: the caption of its key or button, its label and an id.
    /// </summary>
    public struct Hint
    {
        public string Cap;
        public string Label;
        public int Id;

        /// <summary>
        /// A default Hint has null Cap and Label and Id 0.
        /// </summary>
        public Hint(string cap, string label, int id)
        {
            Cap = cap;
            Label = label;
            Id = id;
        }
    }
}
