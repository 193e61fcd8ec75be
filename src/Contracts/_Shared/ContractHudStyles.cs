using System;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Experience.UITheme;

namespace TelviVia.Contracts._Shared;

/// <summary>
/// Shared construction for the theme card pieces: a raycast-free graphic under a parent and one filled
/// quad. The rule and the bracket share this.
/// </summary>
internal static class ContractHudStyleGraphics
{
	internal static T Create<T>(Transform parent, string name) where T : MaskableGraphic
	{
		var owner = new GameObject(name, typeof(RectTransform));
		owner.transform.SetParent(parent, false);
		var graphic = owner.AddComponent<T>();
		// raycastTarget is off so the chrome never catches pointer events meant for controls under
		// the card.
		graphic.raycastTarget = false;
		return graphic;
	}

	internal static void Quad(VertexHelper vh, float xMin, float yMin, float xMax, float yMax, Color c)
	{
		var start = vh.currentVertCount;
		vh.AddVert(new Vector3(xMin, yMin), c, Vector2.zero);
		vh.AddVert(new Vector3(xMin, yMax), c, Vector2.zero);
		vh.AddVert(new Vector3(xMax, yMax), c, Vector2.zero);
		vh.AddVert(new Vector3(xMax, yMin), c, Vector2.zero);
		// Two triangles over the four corners taken in order (bottom-left, top-left, top-right,
		// bottom-right) fill the quad.
		vh.AddTriangle(start, start + 1, start + 2);
		vh.AddTriangle(start, start + 2, start + 3);
	}
}

/// <summary>
/// The rule's mesh: one quad from the left edge out to <see cref="Fill"/>'s share of the rect's width,
/// nothing drawn at zero or below so the off frames add no geometry. The mesh is rebuilt per fill level,
/// which stays trivial work for a small quad.
/// </summary>
internal sealed class ContractHudRuleGraphic : MaskableGraphic
{
	private float _thickness = 2f;
	private float _fill;

	/// <summary>0..1, the share of the rect's width the rule reaches from its left edge.</summary>
	internal float Fill
	{
		get => _fill;
		set
		{
			// Fill is clamped to 0..1; a NaN fails the first test and becomes 0.
			var clamped = value > 0f ? value < 1f ? value : 1f : 0f;
			// Setting the same value again does not dirty the mesh, so a steady fill costs no
			// rebuild each frame.
			if (clamped == _fill)
			{
				return;
			}
			_fill = clamped;
			SetVerticesDirty();
		}
	}

	internal float Thickness
	{
		get => _thickness;
		set
		{
			if (value == _thickness)
			{
				return;
			}
			_thickness = value;
			SetVerticesDirty();
		}
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();
		var rect = rectTransform.rect;
		var xEnd = rect.xMin + (_fill * rect.width);
		// The negated tests also reject NaN, so a bad width or thickness draws nothing instead of
		// degenerate geometry.
		if (!(xEnd > rect.xMin) || !(_thickness > 0f))
		{
			return;
		}
		var centreY = rect.center.y;
		var half = _thickness * 0.5f;
		ContractHudStyleGraphics.Quad(vh, rect.xMin, centreY - half, xEnd, centreY + half, color);
	}
}

/// <summary>
/// The bracket's line and end ticks as one mesh down the rect's right edge: the line runs from
/// <c>Centre - HalfSpan</c> to <c>Centre + HalfSpan</c> measured down from the rect's top (negative is
/// higher), and the end ticks at its ends point left into the card. A zero span or line thickness draws
/// nothing.
/// </summary>
internal sealed class ContractHudBracketGraphic : MaskableGraphic
{
	private float _lineThickness = 2f;
	private float _centre;
	private float _halfSpan;
	private float _endTickLength = 8f;
	private bool _endTicks;

	internal float LineThickness
	{
		get => _lineThickness;
		set
		{
			if (value == _lineThickness)
			{
				return;
			}
			_lineThickness = value;
			SetVerticesDirty();
		}
	}

	/// <summary>The shape's middle measured down from the rect's top: negative is higher.</summary>
	internal float Centre
	{
		get => _centre;
		set
		{
			if (value == _centre)
			{
				return;
			}
			_centre = value;
			SetVerticesDirty();
		}
	}

	/// <summary>Half of the shape's span each way from <see cref="Centre"/>; zero draws nothing.</summary>
	internal float HalfSpan
	{
		get => _halfSpan;
		set
		{
			if (value == _halfSpan)
			{
				return;
			}
			_halfSpan = value;
			SetVerticesDirty();
		}
	}

	internal bool EndTicks
	{
		get => _endTicks;
		set
		{
			if (value == _endTicks)
			{
				return;
			}
			_endTicks = value;
			SetVerticesDirty();
		}
	}

	/// <summary>How far each end tick reaches in from the rect's right edge, in rect units.</summary>
	internal float EndTickLength
	{
		get => _endTickLength;
		set
		{
			if (value == _endTickLength)
			{
				return;
			}
			_endTickLength = value;
			SetVerticesDirty();
		}
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();
		if (!(_halfSpan > 0f) || !(_lineThickness > 0f))
		{
			return;
		}
		var rect = rectTransform.rect;
		var xMax = rect.xMax;
		var xMin = xMax - _lineThickness;
		// Centre is measured downward from the top, so it is subtracted from yMax: with yMax 0,
		// centre 10 and half-span 5 the line runs from y -5 to -15.
		var top = rect.yMax - (_centre - _halfSpan);
		var bottom = rect.yMax - (_centre + _halfSpan);
		ContractHudStyleGraphics.Quad(vh, xMin, bottom, xMax, top, color);
		var tickX = xMax - _endTickLength;
		// Ticks draw only when they reach further left than the line's own width; a tick length at
		// or below the thickness adds nothing.
		if (!_endTicks || !(tickX < xMin))
		{
			return;
		}
		// A tick is no taller than the line itself, so on a very short span the two ticks cannot
		// overrun each other.
		var tickHeight = Mathf.Min(_lineThickness, top - bottom);
		ContractHudStyleGraphics.Quad(vh, tickX, top - tickHeight, xMin, top, color);
		ContractHudStyleGraphics.Quad(vh, tickX, bottom, xMin, bottom + tickHeight, color);
	}
}
