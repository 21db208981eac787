/*
 * Provides value converters for bindings that turn booleans and strings into the opposite boolean,
 * a visibility or a presence test, plus a multi-value AND. Every converter except InversoBool
 * rejects the reverse direction with NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Animation;

namespace TalneRel.Controles
{
    /// Inverte um booleano na ligação.
    public sealed class InversoBool : IValueConverter
    {
        /// <summary>
        /// Only a boxed true counts as true, so null or any non-boolean gives true. ConvertBack
        /// uses the same rule, so a two-way binding can round-trip.
        /// </summary>
        public object Convert(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            !(valor is true);

        public object ConvertBack(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            !(valor is true);
    }

    /// 1 menos o valor.
    public sealed class Complemento : IValueConverter
    {
        /// <summary>
        /// A non-double input, including null, counts as 0 and gives 1.
        /// </summary>
        public object Convert(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            1d - (valor is double d ? d : 0);

        public object ConvertBack(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            throw new NotSupportedException();
    }

    public sealed class OcultoSe : IValueConverter
    {
        /// <summary>
        /// Any value other than a boxed true, including null, leaves the element visible.
        /// </summary>
        public object Convert(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            valor is true ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            throw new NotSupportedException();
    }

    public sealed class Todos : IMultiValueConverter
    {
        /// <summary>
        /// Returns true only if every value is exactly true. An empty array gives true, and an
        /// unset or null input gives false.
        /// </summary>
        public object Convert(object[] valores, Type tipo, object parametro, CultureInfo cultura)
        {
            foreach (var v in valores) if (v is not true) return false;
            return true;
        }

        public object[] ConvertBack(object valor, Type[] tipos, object parametro, CultureInfo cultura) =>
            throw new NotSupportedException();
    }

    public sealed class TemTexto : IValueConverter
    {
        /// <summary>
        /// Null, empty and non-string values all count as having no text.
        /// </summary>
        public object Convert(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            !string.IsNullOrEmpty(valor as string);

        public object ConvertBack(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            throw new NotSupportedException();
    }

    public sealed class VisivelSeTexto : IValueConverter
    {
        public object Convert(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            string.IsNullOrEmpty(valor as string) ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object valor, Type tipo, object parametro, CultureInfo cultura) =>
            throw new NotSupportedException();
    }
}
