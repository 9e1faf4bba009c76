// Stand-in for the game's LightFlicker: moves a light's intensity and place by smooth noise of the time.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f, m_flickerSpeed = 10f, m_movement = 0.1f;
    public float m_baseIntensity = 1f;
    public Vector3 m_basePosition;
    private Light m_light;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
        m_basePosition = transform.localPosition;
    }

    private void Update()
    {
        if (m_light == null) return;
        var t = Time.time * m_flickerSpeed;
        float N(float row) => Mathf.PerlinNoise(t, row) * 2f - 1f;
        m_light.intensity = m_baseIntensity * (1f + N(0.5f) * m_flickerIntensity);
        transform.localPosition = m_basePosition + new Vector3(N(10.5f), N(20.5f), N(30.5f)) * m_movement;
    }
}
