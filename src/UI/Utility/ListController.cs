using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Elrelio.Client.UI.Utility;

/// <summary>
/// Generic class that maintains a list of game objects based on parameters passed.
/// This lookup is done via `GetListKey`, which should be unique for each value.
/// This is efficient enough for small lists.
/// </summary>
[DefaultExecutionOrder(-1)]
public abstract class ListController<T, U> : MonoBehaviour where U: Component
{
	/// <summary>
	/// The current and old lists are double-buffered, so each update reuses the previous
	/// allocations.
	/// </summary>
	protected List<U> listObjects = new();
	protected List<U> listObjectsOld = new();

	protected List<T> listValues = new();
	protected List<T> listValuesOld = new();

	/// <summary>
	/// Create a new list game object.
	/// </summary>
	protected abstract U CreateListObject();

	/// <summary>
	/// Destroys an existing list game object.
	/// </summary>
	/// <param name="obj">The object to destroy.</param>
	protected abstract void DestroyListObject(U obj);

	/// <summary>
	/// Updates the data of an existing list game object.
	/// </summary>
	/// <param name="obj">The game object to update.</param>
	/// <param name="value">The setting to read data from.</param>
	/// <param name="index">The position of this setting in `UpdateListItems`.</param>
	protected abstract void UpdateListObject(U obj, T value, int index);

	/// <summary>
	/// Returns a unique key for each value.
	/// This must not change across a value's lifetime.
	/// </summary>
	/// <param name="value">The value to key.</param>
	/// <returns>The key of the given value.</returns>
	protected abstract string GetListKey(T value);

	/// <summary>
	/// Gets the value associated with a given game object.
	/// </summary>
	/// <param name="obj">The game object to query for a value.</param>
	/// <returns>The value associated with the supplied object.</returns>
	protected abstract T GetListValue(U obj);

	/// <summary>
	/// Maintain a list of objects corresponding to the given values.
	/// The method can be used to add, update, and removed objects from the list.
	/// Objects are repositioned when needed.
	/// Useful for maintaining a view of mutable data.
	/// </summary>
	/// <param name="values">The values to show, in-order.</param>
	protected virtual void UpdateListItems(IEnumerable<T> values)
	{
		// A null collection is treated as empty, which destroys every existing object.
		values ??= Enumerable.Empty<T>();

		SwapListBuffers();

		// Every previous object starts out unreferenced. Reused ones are removed from this set,
		// and the rest are destroyed after the loop.
		HashSet<U> listObjectsUnref = new(listObjectsOld);

		int i = 0;
		// FindListObject scans the whole old list for each value, so cost grows with the square of
		// the list length.
		foreach (T value in values)
		{
			// Find an existing button
			var obj = FindListObject(value);

			// If we couldn't find a button, either:
			//   1) it doesn't exist and we need to create it
			//   2) it exists but is persistent, so we move it to active list
			if (obj == null)
			{
				obj = CreateListObject();
			}
			else
			{
				// Values with duplicate keys resolve to the same object. That object is updated
				// once per value and listed once per value.
				listObjectsUnref.Remove(obj);
			}

			// The index counts values in the order given, starting at 0.
			UpdateListObject(obj, value, i++);

			// Ensure button is ordered as-in `GetListValues`
			obj.transform.SetAsLastSibling();

			listObjects.Add(obj);
			listValues.Add(value);
		}

		// Destroy non-persistent objects
		foreach (var obj in listObjectsUnref)
		{
			DestroyListObject(obj);
		}
	}

	/// <summary>
	/// Locate an existing list game object for a value.
	/// </summary>
	/// <param name="value">The value to lookup.</param>
	protected U FindListObject(T value)
	{
		string key = GetListKey(value);

		U ret = default;
		foreach (var obj in listObjectsOld)
		{
			// Matching compares the key of each object's stored value. Keys must therefore stay
			// stable while a value is shown.
			if (GetListKey(GetListValue(obj)) == key)
			{
				ret = obj;
				break;
			}
		}

		return ret;
	}

	/// <summary>
	/// Swaps the new and old list, then clears the new.
	/// </summary>
	protected void SwapListBuffers()
	{
		var lo_swap = listObjectsOld;
		listObjectsOld = listObjects;
		listObjects = lo_swap;
		// Only the new buffer is cleared. Last update's contents stay in the Old lists for lookup
		// during this pass.
		listObjects.Clear();

		var lv_swap = listValuesOld;
		listValuesOld = listValues;
		listValues = lv_swap;
		listValues.Clear();
	}
}
