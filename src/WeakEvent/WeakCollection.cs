using System;
using System.Collections.Generic;

namespace RabbitMQ.Core.WeakEvent
{
	/// <summary>
	/// Holds items through weak references, so being in the list does not keep an item alive.
	/// </summary>
	internal sealed class WeakCollection<T> where T : class
	{
		/// <summary>
		/// Returns the live items and compacts the list in the same pass, dropping entries whose
		/// targets were collected. For example, alive, dead, alive leaves two entries.
		/// </summary>
		public List<T> GetLiveItems ()
		{
			var returnValue = new List<T> (_list.Count);

			int iSlow = 0;
			for (int i = 0; i != _list.Count; ++i) {
				var item = _list [i];
				T target;
				if (item.TryGetTarget (out target)) {
					returnValue.Add (target);

					// Since some already are gone,
					// copy the rest down to maintain a compact list
					if (i != iSlow)
						_list [iSlow] = _list [i];
					++iSlow;
				}
			}

			// Cleanup lost references at the end of the list
			_list.RemoveRange (iSlow, _list.Count - iSlow);

			return returnValue;
		}

		public void Add (T item)
		{
			_list.Add (new WeakReference<T> (item));
		}

		/// <summary>
		/// Removes only the first entry whose target is the same reference, and returns false if
		/// nothing matches.
		/// </summary>
		public bool Remove (T item)
		{
			for (int i = 0; i != _list.Count; ++i) {
				var entry = _list [i];
				T target;
				if (entry.TryGetTarget (out target) && target == item) {                    
                        _list.RemoveAt (i);
                        return true;
                }
			}

			return false;
		}

		private readonly List<WeakReference<T>> _list = new List<WeakReference<T>> ();
	}
}
