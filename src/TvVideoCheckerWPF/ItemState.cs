/*
 * Processing stages a list item moves through, including Error.
 */
namespace TvVideoCheckerWPF;

public enum ItemState { Pending, Checking, Done, Fixing, Fixed, Error }
