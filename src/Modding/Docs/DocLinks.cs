using System;
namespace Modding.Docs {
	/// <summary>
	///
	/// The "?" every surface can wear: does this thing have documentation, which page,
	/// and how to open that page. Surfaces assign <see cref="Opener"/> to say how a
	/// page is opened.
	///
	/// </summary>
	public static class DocLinks {
		/// <summary>
		///
		/// The host's "open this page" handler, given a page id.
		///
		/// </summary>
		public static Action<string> Opener;

		/// <summary>
		///
		/// True when the pack has a page about this node id: the caller draws its "?"
		/// beside the name and wires it to <see cref="OpenNode"/>.
		///
		/// </summary>
		public static bool Has(string nodeId) {
			// Lookup failures also count as "no page", so the "?" is simply not shown.
			return PageOf(nodeId) != null;
		}

		/// <summary>
		///
		/// The pack page about this node id, or null.
		///
		/// </summary>
		public static string PageOf(string nodeId) {
			if (string.IsNullOrEmpty(nodeId)) {
				return null;
			}

			try {
				// Any exception from the bundle lookup is treated as no page, and a missing bundle
				// gives null.
				return DocBundle.Current?.PageOfNode(nodeId);
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		///
		/// Opens the docs page about a node through the host's opener (no-op until a
		/// surface assigns one).
		///
		/// </summary>
		public static void OpenNode(string nodeId) {
			string page = PageOf(nodeId);
			if (page != null) {
				Opener?.Invoke(page);
			}
		}

		/// <summary>
		///
		/// Opens a documentation page by id.
		///
		/// </summary>
		public static void Open(string page) {
			// Unlike OpenNode, the page id is not checked against the bundle.
			Opener?.Invoke(page);
		}
	}
}
