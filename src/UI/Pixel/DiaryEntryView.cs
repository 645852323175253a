namespace UI.Pixel
{
	using UnityEngine;

	/// <summary>
	/// One entry in the diary's record, with the pixels of its page.
	/// </summary>
	public sealed class DiaryEntryView
	{
		public string Title;
		public string Entry;
		public string Written;
		public string Tag;
		public Color32[] Px;
		public int PxW;
		public int PxH;
	}
}
