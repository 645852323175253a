/*
 * Creates screen-space overlay canvases whose scale factor and content size follow PixelUI's
 * global or book settings. Make builds the components and calls Fit to size Content, and Update
 * refits and raises Resized when the scale or screen resolution differs from the values Fit
 * cached. Book canvases also swap PixelUI.Material for BookMaterial on child graphics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Pixel {
	public class PixelCanvas : MonoBehaviour {
		private readonly List<Graphic> _graphics = new();
		/// <summary>
		/// Starts at -1 so the first LateUpdate always scans, since hierarchyCount is never below
		/// 1.
		/// </summary>
		private int _children = -1;
		private CanvasScaler _scaler;
		private Vector2Int _screen;
		private float _scale;
		private bool _book;
		public RectTransform Content { get; private set; }
		public Canvas Canvas { get; private set; }
		public event Action Resized;
		
		public float Scale => _book ? PixelUI.BookScale : PixelUI.Scale;
		public Vector2Int Size => _book ? PixelUI.BookSize : PixelUI.Size;
		
		public static PixelCanvas Make(string name, int order, bool book = false) {
			PixelUI.Refresh(false);
			PixelUI.EnsureEvents();
			var go = new GameObject(name, typeof(RectTransform));
			// Layer 5 is Unity's built-in UI layer.
			go.layer = 5;
			var canvas = go.AddComponent<PixelCanvas>();
			canvas._book = book;
			canvas.Canvas = go.AddComponent<Canvas>();
			canvas.Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			canvas.Canvas.sortingOrder = order;
			canvas.Canvas.pixelPerfect = false;
			canvas._scaler = go.AddComponent<CanvasScaler>();
			// Constant pixel size mode makes scaleFactor the only scale, which Fit keeps in step
			// with Scale.
			canvas._scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
			canvas._scaler.scaleFactor = canvas.Scale;
			go.AddComponent<GraphicRaycaster>();
			canvas.Content = PixelUI.Child("Content", go.transform);
			canvas.Fit();
			return canvas;
		}
		
		private void Fit() {
			_screen = new Vector2Int(Screen.width, Screen.height);
			_scale = Scale;
			_scaler.scaleFactor = Scale;
			var size = Size;
			PixelUI.Place(Content, 0, 0, size.x, size.y);
		}
		private void LateUpdate() {
			if (!_book) return;
			var hierarchy = transform.hierarchyCount;
			// Rescans only when the number of transforms under this canvas changes.
			if (hierarchy == _children) return;
			_children = hierarchy;
			GetComponentsInChildren(true, _graphics);
			foreach (var graphic in _graphics) {
				if (graphic.material == PixelUI.Material)
					graphic.material = PixelUI.BookMaterial;
			}
		}
		private void Update() {
			PixelUI.Refresh(false);
			if (_scale != Scale || _screen.x != Screen.width || _screen.y != Screen.height) {
				Fit();
				Resized?.Invoke();
			}
		}
	}
}
