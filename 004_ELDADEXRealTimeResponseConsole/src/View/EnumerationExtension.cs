using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace ELDADEXRealTimeResponseConsole.View;

/// <summary>
/// A markup extension that returns an EnumerationMember array for the given enum, for example as a
/// ComboBox ItemsSource.
/// </summary>
public class EnumerationExtension : MarkupExtension
  {
    private Type _enumType;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="enumType">変換したい列挙型</param>
    public EnumerationExtension(Type enumType)
    {
        // A null type is rejected here, before the setter compares it with the current value.
        if (enumType == null)
        {
            throw new ArgumentNullException("enumType");
          }

        EnumType = enumType;
      }


    /// <summary>
    /// 変換したい列挙型プロパティ
    /// プロパティは1回だけセット可能
    /// </summary>
    public Type EnumType
      {
        get {return _enumType;}
        private set
          {
            // The setter is private and only called from the constructor, so the type is fixed
            // once it is set.
            if (_enumType == value)
            {
              return;
            }

            // Nullable enum types pass the check through their underlying type, but the type is
            // stored exactly as passed.
            var enumType = Nullable.GetUnderlyingType(value) ?? value;

            if (enumType.IsEnum == false)
            {
              throw new ArgumentException("Type must be an Enum.");
            }

            _enumType = value;
          }
      }

    /// <summary>
    /// ローカル用の列挙体構造体
    /// （Descriptionがnullのとき使用できない列挙体の対策と、コンボ表示用)
    /// </summary>
    public class EnumerationMember
    {
      public string Description {get; set;}

      public object Value {get; set;}
    }

    /// <summary>
    /// 拡張マークアップで値が要求された時の処理
    /// </summary>
    /// <param name="serviceProvider"></param>
    /// <returns>変換済みの配列</returns>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      // Members come out in the order Enum.GetValues returns them, one per defined value. A
      // nullable enum type lists the values of its underlying enum.
      return Enum.GetValues(Nullable.GetUnderlyingType(EnumType) ?? EnumType)
        .Cast<object>()
        .Select(enumValue => new EnumerationMember()
            {
              Value       = enumValue,
              Description = GetDescription(enumValue),
            }).ToArray();
    }

    /// <summary>
    /// 引数で指定した列挙値のDescriptionを、
    /// Descriptionが無い場合は列挙型の文字列を返却する
    /// </summary>
    /// <param name="enumValue"></param>
    /// <returns>Description文字列</returns>
    private string GetDescription(object enumValue)
    {
      // The field is looked up by the value's name on the value's own enum type. The
      // DescriptionAttribute text is preferred, otherwise the name itself is shown.
      var descriptionAttribute = enumValue.GetType()
        .GetField(enumValue.ToString())
        .GetCustomAttributes(typeof(DescriptionAttribute), false)
        .FirstOrDefault() as DescriptionAttribute;

      return descriptionAttribute != null
        ? descriptionAttribute.Description
        : enumValue.ToString();
    }
  }
