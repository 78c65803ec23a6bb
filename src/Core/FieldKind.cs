/*
 * Kinds of field value, from scalars and string lists to objects and raw JSON.
 */
namespace WarhoundsModEditor.Core;

public enum FieldKind { Bool, Int, Float, String, StringList, Object, ObjectList, Json }
