/*
 * Plain data for one on-screen button: label, key code, sizes, computed draw and touch geometry,
 * and press state.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;

using static Android.Views.View;

namespace OraoX
{
  /// <summary>
  /// As a struct, assignment copies every field, so edits to a copy never reach the original.
  /// </summary>
  public struct TsButton
  {
    public bool enabled;
    public RectF percSize;
    public String Label;
    public int keycode;

    public RectF drawArea;
    public RectF touchArea;
    public PointF center;
    public float LabelX;
    public float LabelY;

    public bool pressed;
    public int pointerID;
    public int skippedEvents;
  }
}
