namespace NorroTia.Core.Services;

// 拖拽吸附的参考线 —— 从 (X1, Y1) 到 (X2, Y2) 的一条线段。
public readonly record struct SnapGuide(int X1, int Y1, int X2, int Y2, SnapGuideKind Kind);
