/*
 * Extension methods that set one layout or automation property on an element and return that same
 * element, typed as its own type, so settings chain inline while element trees are built.
 */
using System.Windows;
using System.Windows.Automation;

namespace FendaRex;

/// <summary>Small fluent helpers so the view code reads in one direction.</summary>
static class Fx
{
    /// <summary>
    /// Omitted sides are zero, so M(6, 0, 0, 0) or M(6) would not behave alike.
    /// </summary>
    public static T M<T>(this T e, double left = 0, double top = 0, double right = 0, double bottom = 0)
        where T : FrameworkElement
    {
        e.Margin = new Thickness(left, top, right, bottom);
        return e;
    }

    /// <summary>
    /// A call with a single argument binds here and sets all four sides, because C# prefers the
    /// overload needing no filled-in optional parameters.
    /// </summary>
    public static T M<T>(this T e, double all) where T : FrameworkElement
    {
        e.Margin = new Thickness(all);
        return e;
    }

    public static T Top<T>(this T e) where T : FrameworkElement
    {
        e.VerticalAlignment = VerticalAlignment.Top;
        return e;
    }

    public static T Right<T>(this T e) where T : FrameworkElement
    {
        e.HorizontalAlignment = HorizontalAlignment.Right;
        return e;
    }

    public static T Center<T>(this T e) where T : FrameworkElement
    {
        e.VerticalAlignment = VerticalAlignment.Center;
        return e;
    }

    public static T W<T>(this T e, double width) where T : FrameworkElement
    {
        e.Width = width;
        return e;
    }

    /// <summary>
    /// Constrained only to DependencyObject, so automation names can go on non-framework elements
    /// too.
    /// </summary>
    public static T Named<T>(this T e, string name) where T : DependencyObject
    {
        AutomationProperties.SetName(e, name);
        return e;
    }

    public static T Id<T>(this T e, string id) where T : DependencyObject
    {
        AutomationProperties.SetAutomationId(e, id);
        return e;
    }
}
