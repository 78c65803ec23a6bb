/*
 * Two severity levels an issue can carry: an error or a warning.
 */
namespace WarhoundsModEditor.Core;

public enum IssueSeverity { Error, Warning }
