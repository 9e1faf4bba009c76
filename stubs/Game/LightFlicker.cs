// Stand-in for the game's LightFlicker: its flicker settings, and the light's intensity and place taken as its base on Awake.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f, m_flickerSpeed = 10f, m_movement = 0.1f;
    public float m_baseIntensity = 1f;
    public Vector3 m_basePosition;

    private void Awake()
    {
        var light = GetComponent<Light>();
        if (light != null) m_baseIntensity = light.intensity;
        m_basePosition = transform.localPosition;
    }
}
