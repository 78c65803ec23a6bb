/*
 * Four states an entry can be in: unchanged, modified, added or removed.
 */
namespace WarhoundsModEditor.Core;

public enum EntryState { Unchanged, Modified, Added, Removed }
