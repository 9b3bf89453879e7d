using System.Windows;

namespace FendaRex
{
    // ---------------------------------------------------- Layout helpers
    // Fluent alignment for elements built in code.
    internal static class FxAlign
    {
        /// <summary>
        /// Returns the same element, so alignment chains inside an expression.
        /// </summary>
        public static T Left<T>(this T e) where T : FrameworkElement
        {
            e.HorizontalAlignment = HorizontalAlignment.Left;
            return e;
        }
    }
}
