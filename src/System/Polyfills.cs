namespace System;

internal readonly struct Index : IEquatable<Index>
{
    readonly int _value;

    public Index(int value, bool fromEnd = false)
    {
        // From-end indices are stored as the bitwise complement, so a negative _value marks "from
        // end". ^0 becomes -1, which keeps it distinct from index 0.
        _value = fromEnd ? ~value : value;
    }

    public static Index Start => new(0);
    public static Index End => new(0, fromEnd: true);

    public static implicit operator Index(int value) => new(value);

    public int Value => _value >= 0 ? _value : ~_value;
    public bool IsFromEnd => _value < 0;

    public int GetOffset(int length)
    {
        // For a from-end index, ~value + length + 1 equals length - value. For ^2 on length 10,
        // _value is -3 and the offset is -3 + 11 = 8.
        int offset = _value;
        if (IsFromEnd)
            offset += length + 1;
        return offset;
    }

    public bool Equals(Index other) => _value == other._value;
    public override bool Equals(object obj) => obj is Index other && other._value == _value;
    public override int GetHashCode() => _value;
}

internal readonly struct Range : IEquatable<Range>
{
    public Index Start { get; }
    public Index End { get; }

    public Range(Index start, Index end)
    {
        Start = start;
        End = end;
    }

    public static Range StartAt(Index start) => new(start, Index.End);
    public static Range EndAt(Index end) => new(Index.Start, end);
    public static Range All => new(Index.Start, Index.End);

    public (int Offset, int Length) GetOffsetAndLength(int length)
    {
        int start = Start.GetOffset(length);
        int end = End.GetOffset(length);
        // The unsigned casts also reject negative offsets. A from-end value larger than length
        // wraps to a huge uint and fails the first test.
        if ((uint)end > (uint)length || (uint)start > (uint)end)
            throw new ArgumentOutOfRangeException(nameof(length));
        return (start, end - start);
    }

    public bool Equals(Range other) => other.Start.Equals(Start) && other.End.Equals(End);
    public override bool Equals(object obj) => obj is Range other && Equals(other);
    public override int GetHashCode() => Start.GetHashCode() * 31 + End.GetHashCode();
}
