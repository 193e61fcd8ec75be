// Stands in for the engine's text package (TMPro): TMP_TextInfo with its per-character and per-mesh entries.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public struct TMP_Vertex
    {
        public Vector3 position;
        public Color32 color;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
        public Color32 color;
        public float origin;
        public float baseLine;
        public TMP_Vertex vertex_BL;
        public TMP_Vertex vertex_TL;
        public TMP_Vertex vertex_TR;
        public TMP_Vertex vertex_BR;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];

        /// One character entry per shown character (rich-text tags are not shown), four vertices each in mesh 0.
        internal static TMP_TextInfo Parse(string text, bool richText, Color32 color)
        {
            var shown = new List<int>();
            for (int i = 0; i < text.Length; i++)
            {
                // Any '<...>' span with at least one character inside is dropped, so "a<x>b" gives
                // two characters, whereas TMP drops only the tags it recognises and shows the
                // others as text. "<>" and a '<' with no later '>' stay shown.
                if (richText && text[i] == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    if (close > i + 1)
                    {
                        i = close;
                        continue;
                    }
                }
                shown.Add(i);
            }

            var info = new TMP_TextInfo { characterCount = shown.Count };
            info.characterInfo = new TMP_CharacterInfo[Mathf.Max(8, shown.Count)];
            var mesh = new TMP_MeshInfo { vertices = new Vector3[shown.Count * 4], colors32 = new Color32[shown.Count * 4] };
            for (int n = 0; n < shown.Count; n++)
            {
                char c = text[shown[n]];
                var corner = new TMP_Vertex { color = color };
                info.characterInfo[n] = new TMP_CharacterInfo
                {
                    character = c,
                    isVisible = !char.IsWhiteSpace(c),
                    vertexIndex = n * 4,
                    color = color,
                    vertex_BL = corner,
                    vertex_TL = corner,
                    vertex_TR = corner,
                    vertex_BR = corner,
                };
                for (int k = 0; k < 4; k++) mesh.colors32[n * 4 + k] = color;
            }
            info.meshInfo[0] = mesh;
            return info;
        }
    }
}
