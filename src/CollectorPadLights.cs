/*
 * Every frame this gives each non-null lamp its own flickering intensity, sampling Perlin noise on
 * a separate row per lamp index.
 */
using UnityEngine;

namespace BlueCollarTrolls;

/// <summary>
/// Work lamps that flicker, each on its own noise track.
/// </summary>
public class CollectorPadLights : MonoBehaviour
{
    public Light[] Lamps;
    public float DeckHeight;

    private const float LampIntensity = 1.15f;

    private void Update()
    {
        if (Lamps == null)
        {
            return;
        }
        for (int i = 0; i < Lamps.Length; i += 1)
        {
            if (Lamps[i] == null)
            {
                continue;
            }
            // Rows are 3.7 apart (lamp 0 at 1.4, lamp 1 at 5.1), so lamps flicker independently;
            // wobble spans about 0.82 to 1.10.
            float wobble = 0.82f + (Mathf.PerlinNoise(Time.time * 3.1f, 1.4f + (i * 3.7f)) * 0.28f);
            Lamps[i].intensity = LampIntensity * wobble;
        }
    }
}
