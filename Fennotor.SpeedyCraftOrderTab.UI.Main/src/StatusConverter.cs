/*
 * Turns a numeric status into a Norwegian label for WPF multi-bindings; only the first bound value
 * is read, and conversion runs one way only.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace Fennotor.SpeedyCraftOrderTab.UI.Main
{
    public class StatusConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            int status = -1;
            // While the first binding has no value yet it is UnsetValue, so status stays -1 and
            // the fallback label is shown; any other value must be a boxed int or the cast throws.
            if ((values[0] != DependencyProperty.UnsetValue))
            {
                status = (int)values[0];
            }
            return Status2LabelNO(status);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // ConvertBack yields null, so the label is display-only.
            return null;
        }

        public string Status2LabelNO(int inStatus)
        {
            // Codes 0 to 3, 5, 6, 8 and 9 have their own labels; 4, 7, -1 and every other value
            // give "Ukjent".
            string sOut = "Ukjent";
            switch (inStatus)
            {
                case 0:
                    sOut = "Tildelt";
                    break;
                case 1:
                    sOut = "Synkronisert";
                    break;
                case 2:
                    sOut = "Sett på";
                    break;
                case 3:
                    sOut = "I arbeid";
                    break;

                case 5:
                    sOut = "Aktiv, åpnet";
                    break;

                case 6:
                    sOut = "Aktiv, i arbeid";
                    break;
                case 8:
                    sOut = "Skal fjernes";
                    break;
                case 9:
                    sOut = "Ferdig";
                    break;
                default:
                    sOut = "Ukjent";
                    break;
            }

            return sOut;
        }
    }
}
