/*
 * Reads an image file from disk into a Sprite with its pivot at the bottom-left corner. The
 * initial texture size comes from two big-endian integers in the file header.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using Sprite = UnityEngine.Sprite;

public class RS_UImanager : MonoBehaviour
{
    public TextMeshProUGUI Score;
    public TextMeshProUGUI Title;
    public TextMeshProUGUI Composer;
    public TextMeshProUGUI Illustrator;
    public TextMeshProUGUI ChartEditor;
    public Image Jacket;

    public ResultManager resultManager;
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }

    Sprite ReadTexture(string path)
    {
        // 画像を取得
        FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
        BinaryReader br = new BinaryReader(fs);
        byte[] bin = br.ReadBytes((int)br.BaseStream.Length);
        br.Close();
        int pos = 16;
        int width = 0;
        // Bytes 16 to 19 form a big-endian width, e.g. 0,0,1,0 gives 256. The height follows in
        // bytes 20 to 23, so the file must hold at least 24 bytes.
        for(int i = 0; i < 4; i++) width = width * 256 + bin[pos++];
        int height = 0;
        for(int i = 0; i < 4; i++) height = height*256 + bin[pos++];
        Texture2D texture = new Texture2D(width, height);
        texture.LoadImage(bin);
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
    }
}
