namespace DoShot.App.Views;

/// <summary>托盘菜单窗口的定位坐标。</summary>
public readonly record struct TaskbarAnchor(double Left, double Top);
