/*
 * A set of 64-bit unsigned keys, stored with open addressing and double hashing in prime-sized
 * arrays. array holds the keys, isUsed marks occupied slots, and used lists occupied slot indices
 * in insertion order. Enumeration and Rehash walk used[0..count), so they visit each stored key
 * once. Insert grows the table before the fill ratio reaches limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Demo
{
    public class HashSet : IEnumerable<UInt64>
    {
	UInt64[] array;
	bool[] isUsed;
	UInt32[] used;
	int count;
	float limit;

	public HashSet()
	{
	    array = new UInt64[7];
	    used = new UInt32[array.Length];
	    isUsed = new bool[array.Length];
	    limit = 0.7f;
	    count = 0;
	}

	private static bool IsPrime(UInt32 n)
	{
	    if (n <= 1) return false;
	    if (n == 2) return true;
	    if ((n & 1) == 0) return false;
	    UInt32 k = 3;
	    while (k * k <= n)
	    {
		if (n % k == 0)
		    return false;

		k = k + 2;
	    }
	    return true;
	}

	private static UInt32 LowestPrimeAbove(UInt32 n)
	{
	    while (!IsPrime(n))
		n++;

	    return n;
	}

	public float Limit
	{
	    get
	    {
		return limit;
	    }
	    set
	    {
		if (value <= 0.0f || value >= 1.0f)
		    throw new Exception("HashMap fill limit is out of bounds.");

		limit = value;

		if (count >= limit * array.Length)
		    Rehash();
	    }
	}

	private UInt32 GetIndex(UInt64 key)
	{
	    UInt64 i = 0;
	    UInt64 idx = key % (UInt64)array.Length;

	    while (isUsed[idx] && array[idx] != key)
	    {
		i++;
		// The step is 1 + key % (length - 1), which is never zero, and a prime length lets the
		// probe reach every slot. Example with length 7 and key 10: start at 3, step 5, next (10 +
		// 5) % 7 = 1.
		idx = (key + i * (1 + key % (UInt64)(array.Length - 1))) % (UInt64)array.Length;
	    }

	    return (UInt32)idx;
	}

	public bool HasKey(UInt64 key)
	{
	    return isUsed[GetIndex(key)];
	}

	public void Insert(UInt64 key)
	{
	    UInt32 idx = GetIndex(key);

	    if (!isUsed[idx])
	    {
		// With 7 slots and limit 0.7, the threshold is 4.9. A fifth key (count 4, 4 + 1 = 5)
		// triggers a rehash to 17 slots, the first prime at or above 14.
		if (count + 1 >= limit * array.Length)
		{
		    Rehash();
		    // The slot depends on the table length, so it is looked up again after growing.
		    idx = GetIndex(key);
		}
		used[count] = idx;
		count++;
	    }

	    isUsed[idx] = true;
	    array[idx] = key;
	}

	private void Rehash()
	{
	    var oldArray = array;
	    var oldIsUsed = isUsed;
	    var oldUsed = used;
	    int oldCount = count;

	    count = 0;
	    // Rehash resets count and calls Insert, which rebuilds used in the old insertion order.
	    array = new UInt64[LowestPrimeAbove((UInt32)(array.Length * 2))];
	    used = new UInt32[array.Length];
	    isUsed = new bool[array.Length];

	    for (int i = 0; i < oldCount; i++)
		Insert(oldArray[oldUsed[i]]);
	}

	public void Clear()
	{
	    // Only the occupied flags and count are reset; old keys remain in array but are
	    // unreachable.
	    for (int i = 0; i < used.Length; i++)
		isUsed[i] = false;

	    count = 0;
	}

	public int Count
	{
	    get
	    {
		return count;
	    }
	}

	public IEnumerator<UInt64> GetEnumerator()
	{
	    for (int i = 0; i < count; i++)
		yield return array[used[i]];
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
	    return GetEnumerator();
	}
    }
}
