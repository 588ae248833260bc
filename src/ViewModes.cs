namespace IxviNor;

/// <summary>
/// 編集欄とプレビューのスクロール同期。設定ファイルには数値で保存するので、値の順序は変えない。
/// </summary>
public enum ScrollSyncMode
{
    /// <summary>編集欄とプレビューの双方向。</summary>
    Both,

    /// <summary>編集欄からプレビューへの一方向。</summary>
    EditorToPreview,

    /// <summary>プレビューから編集欄への一方向。</summary>
    PreviewToEditor,

    /// <summary>同期しない。</summary>
    Off,
}

/// <summary>分割表示の並べ方。設定ファイルには数値で保存する。</summary>
public enum SplitOrientation
{
    /// <summary>左右に並べる。</summary>
    SideBySide,

    /// <summary>上下に並べる。</summary>
    Stacked,
}

/// <summary>分割表示の右(下)側に出すもの。設定ファイルには数値で保存する。</summary>
public enum SecondaryMode
{
    /// <summary>プレビュー。</summary>
    Preview,

    /// <summary>2つ目の編集欄。</summary>
    Editor,
}
