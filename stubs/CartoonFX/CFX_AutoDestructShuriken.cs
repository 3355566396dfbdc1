// Stand-in for Cartoon FX's CFX_AutoDestructShuriken: destroys its object when its particle system's duration ends.
using UnityEngine;

public class CFX_AutoDestructShuriken : MonoBehaviour
{
    float age;

    void Update()
    {
        age += Time.deltaTime;
        if (age >= GetComponent<ParticleSystem>().main.duration) Destroy(gameObject);
    }
}
