/*
 * Builds and drives the body of a hold note. Start creates a flat quad mesh whose length matches
 * the hold's duration at the current scroll speed and gives it its own copy of the material.
 * Update changes that copy's "_Border" shader value once, when the player holds the lane's key
 * during the hold window while the matching lane is active. gameDirector must be assigned before
 * Start, because its bpm sizes the mesh.
 */
using UnityEngine;

public class LongNoteController : MonoBehaviour
{

    Vector3[] vertices = new Vector3[4];
    int[] triangles = new int[6];

    Mesh longNoteMesh;
    MeshFilter meshfilter;
    MeshRenderer mr = new MeshRenderer();

    //UImanager
    public GameDirector gameDirector;
    public GameObject UImanager;
    public double judgeTiming;

    /// <summary>
    /// Gates 4–7 are the upper-lane counterparts of 0–3 and use the same keys D, F, J and K.
    /// </summary>
    KeyCode[] gateKey = new KeyCode[8];

    public double scrollTime;
    public float beat;
    public float bpm;
    public int gate;
    public Material originalMatl;
    private bool matlChanged;

    // Start is called before the first frame update
    void Start()
    {
        bpm = gameDirector.bpm;
        UImanager = GameObject.Find("UImanager");

        gateKey[0] = KeyCode.D;
        gateKey[1] = KeyCode.F;
        gateKey[2] = KeyCode.J;
        gateKey[3] = KeyCode.K;
        gateKey[4] = KeyCode.D;
        gateKey[5] = KeyCode.F;
        gateKey[6] = KeyCode.J;
        gateKey[7] = KeyCode.K;

        meshfilter = GetComponent<MeshFilter>();
        longNoteMesh = new Mesh();
        vertices[0] = new Vector3(-0.48f, 0, 0);
        vertices[1] = new Vector3(0.48f, 0, 0);
        // Length along z is 6000·beat/bpm/scrollTime, e.g. beat 2, bpm 120 and scrollTime 1 give
        // 100 units; the width is always 0.96 units.
        vertices[2] = new Vector3(-0.48f, 0, 6000 * beat / bpm / (float)scrollTime);
        vertices[3] = new Vector3(0.48f, 0, 6000 * beat / bpm / (float)scrollTime);
        longNoteMesh.SetVertices(vertices);
        if (gate < 4)
        {
            //三角形の面は左回りに描かないと裏返るので注意
            triangles[0] = 0;
            triangles[1] = 2;
            triangles[2] = 1;

            triangles[3] = 2;
            triangles[4] = 3;
            triangles[5] = 1;
        }
        else
        {
            //上レーン用
            triangles[0] = 0;
            triangles[1] = 1;
            triangles[2] = 2;

            triangles[3] = 1;
            triangles[4] = 3;
            triangles[5] = 2;
        }
        longNoteMesh.SetTriangles(triangles, 0);
        meshfilter.mesh = longNoteMesh;
        mr = GetComponent<MeshRenderer>();

        // A per-note copy lets each hold change its own "_Border" without touching originalMatl or
        // other notes; OnDestroy releases this copy.
        mr.material = new Material(originalMatl);
    }

    void OnDestroy()
    {
        Destroy(mr.material);
    }

    // Update is called once per frame
    void Update()
    {
        // The window lasts 60·beat/bpm seconds from judgeTiming, e.g. beat 2 at bpm 120 gives 1
        // second.
        if (AudioSettings.dspTime >= judgeTiming && AudioSettings.dspTime <= judgeTiming + 60 * beat / bpm)
        {
            if (!matlChanged)
            {
                if (gate < 4)
                {
                    // Lower gates react only while TopOrBottom is false, upper gates only while it
                    // is true; matlChanged limits the change to once per note.
                    if (Input.GetKey(gateKey[gate]) && !UImanager.GetComponent<UImanager>().TopOrBottom)
                    {
                        mr = GetComponent<MeshRenderer>();

                        mr.material.SetFloat("_Border", 0.24f);

                        matlChanged = true;
                        return;

                    }

                }

                else
                {
                    if (Input.GetKey(gateKey[gate]) && UImanager.GetComponent<UImanager>().TopOrBottom)
                    {
                        mr = GetComponent<MeshRenderer>();

                        mr.material.SetFloat("_Border", 0.24f);

                        matlChanged = true;

                    }

                }

            }
        }

    }
}
