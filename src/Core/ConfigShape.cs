namespace WarhoundsModEditor.Core;

/// <summary>What kind of key turns out to hold the rows more often than not.</summary>
public enum ConfigShape { Dictionary, KeyedArray, Object, Raw }
