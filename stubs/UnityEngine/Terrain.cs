// Stands in for the Unity engine (UnityEngine): terrain components; the stand-in's scenes have no terrain.
namespace UnityEngine
{
    public sealed class TerrainData : Object
    {
        /// <summary>
        /// Always empty here, so alphamap sizes read zero, unlike Unity, where they follow the
        /// alphamap resolution.
        /// </summary>
        private float[,,] m_alphamaps = new float[0, 0, 0];

        public Vector3 size { get; set; }
        public int alphamapWidth => m_alphamaps.GetLength(1);
        public int alphamapHeight => m_alphamaps.GetLength(0);

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            int layers = m_alphamaps.GetLength(2);
            var result = new float[height, width, layers];
            for (int z = 0; z < height; z++)
                for (int w = 0; w < width; w++)
                    for (int l = 0; l < layers; l++)
                        result[z, w, l] = m_alphamaps[y + z, x + w, l];
            return result;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public static Terrain activeTerrain => FindObjectOfType<Terrain>();

        public TerrainData terrainData { get; set; }
    }
}
