/*
 * Event data that carries the library item that changed.
 */
using System;

namespace FBUtils
{
	public class FBMediaLibraryItemUpdatedArgs : EventArgs
	{
		FBMediaLibraryItem item;

		public FBMediaLibraryItem Item
		{
			get { return item; }
			set { item = value; }
		}

		public FBMediaLibraryItemUpdatedArgs(FBMediaLibraryItem item)
		{
			this.Item = item;
		}
	}
}
