using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Fenneza;

/// <summary>
/// 스페이스가 글을 적는 자리에서는 글자로만 쓰이도록 돕는다: 지금 초점이 글을 적는 자리인지 가려내고,
/// 창의 다른 곳을 누르면 글을 적던 자리에서 초점을 거둔다.
/// </summary>
internal static class SpaceKey
{
    /// <summary>
    /// 글을 적는 자리인지의 판단: 쓸 수 있는 글상자, 암호 상자, 적을 수 있는 콤보 상자, 날짜 고르개.
    /// </summary>
    public static bool IsTyping(object? element) => element switch
    {
        TextBoxBase      box      => !box.IsReadOnly && box.IsEnabled,   // 읽기 전용이거나 꺼진 상자는 들지 않는다
        PasswordBox                => true,
        ComboBox combo             => combo.IsEditable && !combo.IsReadOnly,
        DatePicker                 => true,   // 날짜를 직접 적는 곳
        _ => false,
    };

    /// <summary>
    /// Climbs from the hit element so clicks on a box's inner parts still count as inside it. A
    /// null hit gives false.
    /// </summary>
    public static bool ClickIsInText(DependencyObject? hit)
    {
        for (var at = hit; at is not null; at = Parent(at))
            if (IsTyping(at)) return true;
        return false;
    }

    /// <summary>
    /// VisualTreeHelper.GetParent throws for elements that are not Visual or Visual3D, so content
    /// elements climb the logical tree instead. A visual with no visual parent also falls back to
    /// its logical parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject element) =>
        element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    /// <summary>
    /// 글을 적는 자리에 초점이 있는데 누른 곳이 글을 적는 자리 밖이면, 그 초점을 거두고 창에 준다.
    /// </summary>
    public static void ReleaseFocus(Window window, MouseButtonEventArgs e)
    {
        if (Keyboard.FocusedElement is not DependencyObject focus
            || !IsTyping(focus)
            || ClickIsInText(e.OriginalSource as DependencyObject)) return;
        // Clearing keyboard focus alone leaves the box as the focus scope's logical focus, so
        // focus would return to it when the window is reactivated.
        Keyboard.ClearFocus();
        FocusManager.SetFocusedElement(window, window);   // 창의 논리 초점을 창 자신으로
        window.Focus();                                   // 키보드 초점도 창에 준다
    }
}
