using System;
using System.Collections.Generic;

/// <summary>
/// A List with the index of its last element (Max), its last element (End), a copy of a range
/// (Sub) and a split on a separator that keeps empty pieces (Split).
/// </summary>
public class ListEx<T> : List<T> {
    public int Max { get { return Count - 1; } }
    public T End { get { return this[Count - 1]; } }
    /// <summary>
    /// A new list of the elements first..last, both included.
    /// </summary>
    public ListEx<T> Sub(int first, int last) {
        ListEx<T> r = new ListEx<T>();
        r.AddRange(GetRange(first, last - first + 1));
        return r;
    }
    /// <summary>
    /// The pieces between the elements that match separator; "a , , b" gives three pieces, the
    /// middle one empty.
    /// </summary>
    public ListEx<ListEx<T>> Split(T separator, Func<T, T, bool> equals) {
        ListEx<ListEx<T>> r = new ListEx<ListEx<T>>();
        r.Add(new ListEx<T>());
        foreach (T x in this) {
            if (equals(x, separator)) { r.Add(new ListEx<T>()); } else { r.End.Add(x); }
        }
        return r;
    }
}
