/*
 * Each frame this spins the propeller and cog at fixed rates scaled by frame time and gives every
 * lamp a shared noise-driven flicker. Until smoke is attached, it retries once a second to attach
 * exhaust smoke at an "exhaust_lip" anchor under Exhaust, which it finds or creates and then
 * caches. A successful attach sets m_smokeOn, and the smoke path is skipped from then on.
 */
using UnityEngine;

namespace BlueCollarTrolls;

/// <summary>
/// Mechanical life for the collector airship: a spinning rotor, a meshing cog,
/// flickering lanterns and exhaust smoke.
/// </summary>
public class CollectorAirshipRig : MonoBehaviour
{
    public Transform Propeller;
    public Transform Cog;
    public Transform Exhaust;
    public Light[] Lamps;

    private const float PropellerDegrees = 960f;
    private const float CogDegrees = -220f;
    private const float LampIntensity = 1.35f;

    private float m_smokeWait;
    private bool m_smokeOn;
    private Transform m_exhaustLip;

    private void Update()
    {
        float dt = Time.deltaTime;
        if (Propeller != null)
        {
            // At 960 degrees per second this is about 2.7 turns a second around the local X axis.
            Propeller.Rotate(Vector3.right, PropellerDegrees * dt, Space.Self);
        }
        if (Cog != null)
        {
            // The negative rate turns the cog the opposite way at 220 degrees per second.
            Cog.Rotate(Vector3.forward, CogDegrees * dt, Space.Self);
        }

        if (Lamps != null)
        {
            // PerlinNoise gives about 0 to 1, so wobble spans about 0.86 to 1.08 and intensity
            // about 1.16 to 1.46; one value shared by all lamps makes them flicker in step.
            float wobble = 0.86f + (Mathf.PerlinNoise(Time.time * 2.4f, 0.6f) * 0.22f);
            for (int i = 0; i < Lamps.Length; i += 1)
            {
                if (Lamps[i] != null)
                {
                    Lamps[i].intensity = LampIntensity * wobble;
                }
            }
        }

        if (m_smokeOn || Exhaust == null)
        {
            return;
        }
        // m_smokeWait starts at 0, so the first attempt runs on the first frame; each attempt
        // resets it to one second.
        m_smokeWait -= dt;
        if (m_smokeWait > 0f)
        {
            return;
        }
        m_smokeWait = 1f;
        if (m_exhaustLip == null)
        {
            m_exhaustLip = Exhaust.Find("exhaust_lip");
            if (m_exhaustLip == null)
            {
                // No exhaust lip in the prefab: make one at the top of the exhaust's bounds.
                Renderer exhaustRenderer = Exhaust.GetComponent<Renderer>();
                // Renderer bounds are in world space, so the top-centre point is converted into
                // the exhaust's local space; with no renderer the lip sits 0.2 units up.
                Vector3 lipPosition = exhaustRenderer != null
                    ? Exhaust.InverseTransformPoint(new Vector3(
                        exhaustRenderer.bounds.center.x,
                        exhaustRenderer.bounds.max.y,
                        exhaustRenderer.bounds.center.z))
                    : Vector3.up * 0.2f;
                GameObject lip = new GameObject("exhaust_lip");
                lip.transform.SetParent(Exhaust, false);
                lip.transform.localPosition = lipPosition;
                lip.transform.localRotation = Quaternion.identity;
                m_exhaustLip = lip.transform;
            }
        }
        // A null result leaves m_smokeOn false, so the attach is tried again a second later.
        m_smokeOn = CollectorModel.TryAttachSmoke(m_exhaustLip) != null;
    }
}
