/*
 * A growable integer list whose backing array doubles when full, alongside plain tree-node and
 * node-pair records that hold a weight, an active flag and two links.
 */
using System;





internal class IntList {





    private int[] items;
    private int count;






    public int Count
{
get
{ return count; }
}

public int this[int index]
{
get
{ return items[index]; }
}

public IntList()
{
    items = new int[16];
}










/// <summary>
/// Returns the index the value was stored at; a full array is doubled first, so the 17th add grows
/// it from 16 to 32 slots.
/// </summary>
public int Add(int value)
{
    if (count == items.Length) {
        int[] grown = new int[count * 2];
        Array.Copy(items, 0, grown, 0, count);
        items = grown;
    }
    items[count] = value;
    return count++;
}




public int[] ToArray()
{
    int[] result = new int[count];
    Array.Copy(items, 0, result, 0, count);
    return result;
}
}

internal sealed class TreeNode {
internal bool IsActive;
internal ushort Weight;
internal TreeNode Left;
internal TreeNode Right;
}

internal sealed class NodePair {
internal TreeNode First;
internal TreeNode Second;
}
