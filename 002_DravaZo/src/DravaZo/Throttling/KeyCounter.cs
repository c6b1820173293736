/*
 * Counts occurrences per key, ignoring case, along with a running total across all keys. Decrement
 * lowers one key and the total, and removes the key when it reaches zero. RemoveKey subtracts a
 * key's whole count from the total at once. No method takes _obj, so callers must serialize access
 * themselves.
 */
using System;
using System.Collections.Generic;

class KeyCounter
{
	private int _total;
	private object _obj = new object();
	private Dictionary<string, int> _dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

	public KeyCounter()
	{
	}





	// 返回Count
	public int GetTotal()
	{
		return _total;
	}



	// increase 1
	public void Increment(string key)
	{
		// increase 1
		Increase(key);
	}


	public int GetCount(string key)
	{
		int count = 0;
		// A key that was never counted, or has been removed, returns 0.
		if (!_dict.TryGetValue(key, out count))
		{
			return 0;
		}

		return count;
	}


	private void Increase(string key)
	{
		if (_dict.ContainsKey(key))
		{
			_dict[key]++;
		}
		else
		{
			//Add
			_dict.Add(key, 1);
		}

		_total++;
	}


	// decrease 1
	public
		void Decrement(string key)
	{
		// decrease 1
		this.Free(key);
	}


	public void PrintCounts()
	{
		foreach (var k in _dict.Keys)
		{
			Console.WriteLine(string.Format("{0}: {1}", k, _dict[k]));
		}
		Console.WriteLine(string.Format("Total: {0}", _total));
	}



	private
		void Free(string key)
	{
		// Unknown keys are ignored, so the total changes only when the key exists.
		if (_dict.ContainsKey(key))
		{
			_total--;

			_dict[key]--;
			if (_dict[key] <= 0)
			{
				_dict.Remove(key);
			}

			if (_total < 0)
			{
				_total = 0;
			}
		}
	}


	// 滤除某项
	public
		void RemoveKey(string key)
	{
		if (_dict.ContainsKey(key))
		{
			_total = _total - _dict[key];

			// Free
			_dict.Remove(key);
		}
	}


	public void Reset()
	{
		// Reset
		this.Clear();
	}


	private void Clear()
	{
		_dict.Clear();
		_total = 0;
	}
}
