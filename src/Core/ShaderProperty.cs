using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Core
{
    // Описание поля шейдера для показа в конструкторе: имя свойства, класс по смыслу и подписи
    // значений вроде «дополнительная текстура» вместо голого типа.

    /// <summary>Одна подпись числа в свойстве выбора на числах: словами, на что влияет значение.</summary>
    public sealed class ShaderChoice
    {
        public float Value;     // значение свойства
        public string Label = "";      // что оно означает словами
    }

    /// <summary>Описание свойства шейдера для конструктора: имя, класс, подписи и услуги фильтра.</summary>
    public sealed class ShaderProperty
    {
        public string Name = "";               // имя свойства шейдера в Unity
        public string Label = "";               // что оно значит словами
        public ShaderPropertyKind Kind;          // класс по смыслу
        public string Section;            // где лежит в патче: массив в «properties» или поле на шаблоне
        /// <summary>
        /// Slider range for numbers. It defaults to 0..1 unless set.
        /// </summary>
        public float Min;
        public float Max = 1f;
        public bool BaseOnly;          // только у первого слоя
        public bool Pseudo;            // нет в конфиге: собирается правкой конфига одежды, а не шейдера
        public bool Hdr;               // цвет HDR
        public float DefaultNumber;      // начальное число, если конфиг не задаёт число
        /// <summary>
        /// Four components, so that colours and vectors share one shape.
        /// </summary>
        public float[] DefaultVector = new float[4]; // начальный вектор, если конфиг не задаёт вектор
        public ShaderChoice[] Choices = Array.Empty<ShaderChoice>();  // подписи чисел свойства выбора на числах
        /// <summary>
        /// Null or empty means the property does not depend on a switch.
        /// </summary>
        public string WhenName;          // свойство шейдера, от которого зависит видимость этого
        public float WhenValue;         // значение свойства-переключателя, при котором оно действует
        public float? WhenAlt;         // второе значение с тем же смыслом
        /// <summary>
        /// Name of the array in "properties" that holds this value. Float, Range, Int, Choice and
        /// any other kind all fall into "floats".
        /// </summary>
        public string Group => Kind switch
        {
            ShaderPropertyKind.Texture => "textures",
            ShaderPropertyKind.Color => "colors",
            ShaderPropertyKind.Vector => "vectors",
            ShaderPropertyKind.DiffusionProfile => "diffusionProfiles",
            _ => "floats"
        };
        /// <summary>
        /// Kinds edited as a single number.
        /// </summary>
        public bool IsNumber => Kind is ShaderPropertyKind.Float or ShaderPropertyKind.Range or ShaderPropertyKind.Int or ShaderPropertyKind.Choice;

        /// <summary>Действует ли это свойство при значении свойства-переключателя, от которого оно зависит.</summary>
        public bool IsVisibleFor(float dependencyValue)
            => Math.Abs(dependencyValue - WhenValue) < 0.0001f || (WhenAlt.HasValue && Math.Abs(dependencyValue - WhenAlt.Value) < 0.0001f);
    }

    /// <summary>Устройство исходного шейдера: свойства, подписи узлов и имена полей одежды.</summary>
    public sealed class ShaderDefinition
    {
        public string Name = "";
        public string BaseMap = "";           // имя свойства первого слоя
        public string MaskMap = "";           // имя свойства слоя поверх первого
        public string NormalMap = "";
        /// <summary>
        /// One caption each for the base, mask and normal layer nodes, in that order.
        /// </summary>
        public string[] Captions = { "Base", "Mask", "Normal" };  // подписи узлов слоёв
        public List<ShaderProperty> Properties = new();

        /// <summary>
        /// Returns the first property with that exact name, or null if there is none.
        /// </summary>
        public ShaderProperty Find(string name) => Properties.FirstOrDefault(property => property.Name == name);
    }
}
