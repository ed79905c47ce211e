// Compile stand-in for the Xceed Extended WPF Toolkit (Xceed.Wpf.Toolkit, xmlns
// http://schemas.xceed.com/wpf/xaml/toolkit): the up-down and date/time pickers 004's DetailsWindow
// uses, with the members it sets and reads, on top of the real WPF Control. Not Xceed's code.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public enum DateTimeFormat
    {
        FullDateTime,
        LongDate,
        LongTime,
        ShortDate,
        ShortTime,
        Custom
    }

    /// <summary>A value control; ValueChanged is raised with the old and new value whenever Value changes.</summary>
    public class UpDownStandIn<T> : Control where T : struct
    {
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownStandIn<T>));

        private T? value;

        public T? Value
        {
            get { return value; }
            set
            {
                T? old = this.value;
                this.value = value;
                if (!Equals(old, value))
                    RaiseEvent(new RoutedPropertyChangedEventArgs<object>(old, value, ValueChangedEvent));
            }
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }
    }

    public class SingleUpDown : UpDownStandIn<float>
    {
        public float? Minimum { get; set; }
        public float? Increment { get; set; }
    }

    public class TimePicker : UpDownStandIn<DateTime>
    {
        public DateTimeFormat Format { get; set; }
        public string FormatString { get; set; }
    }

    public class DateTimePicker : TimePicker
    {
        public Visibility TimePickerVisibility { get; set; }
    }
}
