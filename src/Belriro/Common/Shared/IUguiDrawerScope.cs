/*
 * Describes a surface that builds UI under a Container transform. Layout scopes come back as
 * IDisposable, so callers can hold them in using blocks. Element methods take a current value plus
 * a callback for commits, clicks, slider changes or toggles.
 */
using System;
using UnityEngine;

namespace Belriro.Common.Shared;

internal interface IUguiDrawerScope
{
    Transform Container { get; }
    bool IsReadOnly { get; }

    // Layout
    IDisposable Horizontal(float spacing = 4);
    IDisposable Vertical(float spacing = 4);
    IDisposable Box(Color? backgroundColor = null, float padding = 4, float spacing = 4);
    IDisposable Row(Color? backgroundColor = null, float padding = 4, float spacing = 4);

    // Elements
    void Label(string text, float width = -1);
    void TextField(string value, Action<string> onCommit, float width = -1);
    void Button(string text, Action onClick, float width = 50);
    /// <summary>
    /// This overload has no default width, so a caller passing a tooltip must give the width too.
    /// </summary>
    void Button(string text, Action onClick, float width, string tooltip);
    /// <summary>
    /// The width defaults to 120 here but to 50 for Button; format is optional and may be null.
    /// </summary>
    void Slider(float value, float min, float max, Action<float> onChanged, float width = 120, string? format = null);
    void Toggle(bool value, string label, Action<bool> onChanged);
    void Space(float pixels);
    void Separator(float height = 1, Color? color = null);
}
