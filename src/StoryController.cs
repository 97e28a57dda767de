/*
 * Runs the story screen in two modes switched by isStoryReading. In selection, Start gathers
 * chapter folders and their section files into storyList, Up and Down change storyChapterNum and
 * its map picture, and Return calls OnClick, which checks the unlock list, unlocks the next
 * storyList entry, saves, and has LoadText parse the section file into storyData. In reading, each
 * Down calls StoryProceed on the entry at storyPartNum, which changes the picture, plays a movie,
 * loads a boss chart or types text through CreateScript. A press during typing finishes the text
 * instead of advancing, and Down is ignored until a movie ends.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Video;
using System;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Drives story mode: Up/Down pick a chapter, Return opens its section selectedSection, then Down
/// steps through the loaded story lines one at a time.
/// </summary>
public class StoryController : MonoBehaviour
{
    /// <summary>
    /// Index of the next storyData entry to handle. These static fields are shared by every
    /// StoryController and keep their values when the scene is loaded again.
    /// </summary>
    private static int storyPartNum= 0;
    private static int storyChapterNum = 1;
    /// <summary>
    /// Section number, kept within 1 to 3 by IncreaseStoryPart; Return uses it as the section part
    /// of the story key.
    /// </summary>
    private static int selectedSection = 1; 
    /// <summary>
    /// Plain text lines gathered by LoadText until a tag line or a blank line closes them into one
    /// storyData entry.
    /// </summary>
    private static string storytxt = "";
    private static bool isStoryReading = false;
    private static bool isMovieWatching = false;
    private static bool isTextReading = false;
    /// <summary>
    /// Number of chapter folders found by Start; the upper bound for storyChapterNum.
    /// </summary>
    private static int chapterNum = 1;
    public static string imgLink="";
    public static string movLink="";
    public int imgID;
    public int movID;
    public string songId;
    private List<Chart> _charts;

    public string pngPath = "";
    public string movPath = "";
    public TextMeshProUGUI text;
    public Image backGround;
    /// <summary>
    /// Parsed story entries, one per StoryProceed step: tag lines kept whole and runs of plain text
    /// joined with line breaks.
    /// </summary>
    private static List<string> storyData = new List<string>();
    /// <summary>
    /// Story keys in folder-then-file name order; OnClick treats the entry after a key as the one
    /// that key unlocks.
    /// </summary>
    private List<string> storyList = new List<string>();
    private Sprite _backgroundSprite;

    [SerializeField] VideoPlayer videoPlayer;
    [SerializeField, FormerlySerializedAs("a")] CanvasGroup textWindow;
    [SerializeField] CanvasGroup characterNameA;
    [SerializeField] TextMeshProUGUI characterName;
    [SerializeField] CanvasGroup movieAlpha;
    [SerializeField] TextMeshProUGUI tPart;
    
    void Start()
    {
        // Shows the current chapter's map picture, chapter/N/maps/N.png, before any key is
        // pressed; Up, Down and an <end> line rebuild the same path.
        pngPath = string.Format("{0}/Data/Story/chapter/{1}/maps/{2}.png", Application.dataPath, storyChapterNum, storyChapterNum);
        this.backGround.sprite = ReadTexture(pngPath);
        videoPlayer = this.gameObject.GetComponent<VideoPlayer>();

        // With no player name set, a developer identity is filled in so the save calls in OnClick
        // have a name to use.
        if (GameData.player_name == "")
        {
            GameData.token = "YOUR_TOKEN_HERE";
            GameData.player_name = "developer";
        }

        // The chapter count is the number of chapter folders, so Up can never select a chapter
        // with no folder.
        // Chapter folders and section files are taken in name order, as Windows lists them.
        string[] chapterFolders =  Directory.GetDirectories(Application.dataPath + "/Data/Story/chapter").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
        // Ordinal sorting compares character by character, so folders named 1, 10 and 2 come in
        // that order and chapter 10's sections sit between chapters 1 and 2 in storyList.
        chapterNum = chapterFolders.Length;
        foreach(string folderName in chapterFolders)
        {
            Debug.Log(folderName);
            Debug.Log(Directory.GetFiles(folderName).Length);

            // GetFiles lists only files directly in the chapter folder, so the maps, image and
            // movie subfolders add no keys.
            foreach(string filePath in Directory.GetFiles(folderName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // For a direct child file the relative path is just its name: folder chapter/1 and
                // file chapter/1/2 give "2".
                string fileName = Path.GetRelativePath(folderName, filePath);
                // Keys are the chapter folder's name followed by the file name, as OnClick builds them:
                // chapter 1 section 2 gives "12".
                storyList.Add(Path.GetFileName(folderName) + fileName);
            }
        }
        Debug.Log(storyList.Count);
        foreach (string x in storyList)
        {
            Debug.Log(x);
        }
    }

    void Update()
    {
        // In reading mode without a movie, Down steps the story, and a storyPartNum of 0 steps it
        // with no key so the first entry shows at once.
        if(isStoryReading&&!isMovieWatching)
        {
            if(Input.GetKeyDown(KeyCode.DownArrow)||storyPartNum == 0)
            {
                 StoryProceed();
                 // The key press is used up here, so an <end> line does not also move to another
                 // chapter below.
                 return;
            }
        }
     
        // While reading, including during a movie, the selection keys below are ignored.
        if (isStoryReading)
        {
            return;
        }
        

        // Return opens the selected section of the current chapter; OnClick puts the chapter
        // number in front.
        if(Input.GetKeyDown(KeyCode.Return))
        {
            OnClick(selectedSection.ToString());
        }

         if(Input.GetKeyDown(KeyCode.UpArrow))
        {
            Debug.Log("aaaaaaaaa");

            // storyChapterNum stays within 1..chapterNum; at either end the key only reloads the
            // same map.
            if(storyChapterNum < chapterNum)
            {
                storyChapterNum++;
            }
            pngPath = string.Format("{0}/Data/Story/chapter/{1}/maps/{2}.png", Application.dataPath, storyChapterNum, storyChapterNum);
            this.backGround.sprite = ReadTexture(pngPath);
            return;
        }
        if(Input.GetKeyDown(KeyCode.DownArrow))
        {
            if(storyChapterNum > 1)
            {
                storyChapterNum--;
            }
            pngPath = string.Format("{0}/Data/Story/chapter/{1}/maps/{2}.png", Application.dataPath, storyChapterNum, storyChapterNum);
            this.backGround.sprite = ReadTexture(pngPath);
            return;
        }
    }

    /// <summary>
    /// Handles one story line by its tag and then always moves to the next index, whatever the tag
    /// was. While text is still being typed, it only shows that text in full and stays on the line.
    /// </summary>
    void StoryProceed()
    {
        // A press while CreateScript is typing clears the flag so the typing loop prints the whole
        // line; storyPartNum does not move, so the next press advances.
        if(isTextReading)
        {
            isTextReading = false;
            return;
        }
        // Each step hides the movie layer; only a <mov> entry shows it again.
        movieAlpha.alpha = 0;
        // Tags are tested with Contains in this order, so an entry holding two tags is handled as
        // the first one listed.
        if(storyData[storyPartNum].Contains("<img>"))
        {
            textWindow.alpha = 0f;
            // What is left after removing the tag must parse as an int: "<img>3" shows
            // chapter/N/image/3.png, while other text makes int.Parse throw.
            imgID = int.Parse(storyData[storyPartNum].Replace("<img>", ""));
            pngPath = string.Format("{0}/Data/Story/chapter/{1}/image/{2}.png", Application.dataPath, storyChapterNum, imgID);
            this.backGround.sprite = ReadTexture(pngPath);
        }
        else if(storyData[storyPartNum].Contains("<mov>"))
        {
            textWindow.alpha = 0f;
            movieAlpha.alpha = 1;
            // isMovieWatching stops Update from calling StoryProceed until FinishPlayingVideo
            // clears it at the end of the clip.
            isMovieWatching = true;
            movID = int.Parse(storyData[storyPartNum].Replace("<mov>", ""));
            videoPlayer.source = VideoSource.Url;
            videoPlayer.url = string.Format("{0}/Data/Story/chapter/{1}/movie/{2}.mp4", Application.dataPath, storyChapterNum, movID);
            videoPlayer.Play();
            // Removing before adding keeps exactly one FinishPlayingVideo subscription however
            // many movies play.
            videoPlayer.loopPointReached -= FinishPlayingVideo;
            videoPlayer.loopPointReached += FinishPlayingVideo;

        }
        else if(storyData[storyPartNum].Contains("<branch>"))
        {

        }
        else if(storyData[storyPartNum].Contains("<boss>"))
        {
            // The text after the tag is compared with each chart's songID; with no match
            // GameData.chart keeps whatever it held before.
            songId = storyData[storyPartNum].Replace("<boss>", "");
            foreach(Chart chart in GameData.charts)
            {
                if(chart.songID == songId)
                {
                    GameData.chart = chart;
                    break;
                }
            }

            // A boss always plays on HARD.
            GameData.difficulty = "HARD";
            SceneManager.LoadScene("GameScene3D");
            
        }
        else if(storyData[storyPartNum].Contains("<say>"))
        {
            characterNameA.alpha = 0.9f;
            
            // Group 1 is the name between <say> and </say>, group 2 the text up to the next "<" or
            // the end: "<say>Guide</say>Hello" gives name "Guide" and text "Hello". An entry not
            // in this form shows the name box with nothing typed.
            string pattern = @"<say>([^<]+)</say>([^<]+)";
            MatchCollection matches = Regex.Matches(storyData[storyPartNum], pattern);
            
            foreach (Match match in matches)
            {
                string characterNametxt = match.Groups[1].Value;
                string charactertxt = match.Groups[2].Value;

                characterName.text = characterNametxt;

                CreateScript(charactertxt);
            }
        }
        else if(storyData[storyPartNum].Contains("<end>"))
        {
            // Clears the text views and leaves reading mode, so Update goes back to chapter
            // selection, then restores the chapter map.
            characterNameA.alpha = 0;
            characterName.text = "";
            text.text = "";
            isStoryReading = false;
            textWindow.alpha = 0f;
            pngPath = string.Format("{0}/Data/Story/chapter/{1}/maps/{2}.png", Application.dataPath, storyChapterNum, storyChapterNum);
            this.backGround.sprite = ReadTexture(pngPath);
        }
        else if(storyData[storyPartNum] == "")
        {
            // Empty entries come from blank lines in the file; they hide the speaker name and
            // leave the text window as it is.
            characterNameA.alpha = 0;
            characterName.text = "";

        }
        else
        {
            // Narration: no speaker name, the text window shown and the entry typed out.
            characterName.text = "";
            textWindow.alpha = 0.9f;
            CreateScript(storyData[storyPartNum]);
            Debug.Log(storyData[storyPartNum]);
        }
        // Runs after every branch, <boss> and <end> included.
        storyPartNum++;
    }

    /// <summary>
    /// Moves selectedSection up or down by one within 1..3 and shows the new value in tPart.
    /// </summary>
    public void IncreaseStoryPart(bool increase)
    {
        Debug.Log("大阪や");
        if(increase)
        {
            if(selectedSection<3)
            {
                selectedSection++;
            }
            tPart.text = selectedSection.ToString();
        }
        else
        {
            if(selectedSection>1)
            {
                selectedSection--;
            }
            tPart.text = selectedSection.ToString();
        }
    }

    public void OnClick(string args)
    {
        // The story key is the chapter number followed by the section: chapter 2 with args "1"
        // gives "21", matching the storyList entries.
        args = StoryController.storyChapterNum.ToString() + args;
        Debug.Log(args);
        // A key not in storyUnlocked is refused, and nothing is loaded or saved.
        if(!SaveDataManager.saveData.storyUnlocked.Contains(args))
        {
            Debug.Log(args+ " is Locked!!");
            Debug.Log(storyList[SaveDataManager.saveData.storyUnlocked.IndexOf(args)+1]);
            return;
        }
        textWindow.alpha = 0.9f;
        isStoryReading = true;
        // The unlock check above uses the save data already held; Load runs only after it passes,
        // before the lists are changed and Save writes them.
        SaveDataManager.Load(GameData.player_name);

        // Each key is added to storyRead only once.
        if(!SaveDataManager.saveData.storyRead.Contains(args))
        {
            SaveDataManager.saveData.storyRead.Add(args);
        }
        Debug.Log(SaveDataManager.saveData.storyUnlocked.IndexOf(args));

        // The story unlocked after this one is the next one in storyList; the last story in storyList
        // has none after it and unlocks nothing.
        if(storyList.IndexOf(args)+1 < storyList.Count && !SaveDataManager.saveData.storyUnlocked.Contains(storyList[storyList.IndexOf(args)+1]))
        {
            SaveDataManager.saveData.storyUnlocked.Add(storyList[storyList.IndexOf(args)+1]);
            for(int c = 0; c < SaveDataManager.saveData.storyUnlocked.Count; c++)
            {
                Debug.Log(SaveDataManager.saveData.storyUnlocked[c]);
            }
        }

        SaveDataManager.Save(GameData.player_name);


        Debug.Log(args + " is clicked!!");
        // Only the first two characters become chapter and section: "12" gives chapter '1' and
        // section '2'.
        char storyChapter = args[0];
        char storySection = args[1];
        
        LoadText(storyChapter, storySection);

        // Shows the first entry at once; Update then advances on each Down.
        StoryProceed();
    }

    /// <summary>
    /// Reads the section file chapter/{chapter}/{section}, which has no extension, and appends its
    /// entries to storyData.
    /// </summary>
    void LoadText(char storyChapter, char storySection)
    {
        Debug.Log("boke");
        try
        {
            using(var sr = new StreamReader(string.Format("{0}/Data/Story/chapter/{1}/{2}", Application.dataPath, storyChapter, storySection), System.Text.Encoding.GetEncoding("UTF-8")))
            {
                while(!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    Debug.Log(line);
                    // Any line containing "//" is dropped as a whole.
                    if(!line.Contains("//"))
                    {
                        // A tag line first closes the plain text gathered so far, so narration
                        // before a tag becomes its own entry.
                        if(line.Contains("<") && storytxt != "")
                        {
                            storyData.Add(storytxt);
                            storytxt = "";
                        }
                        // Reading stops at <end>; later lines in the file are not read.
                        if(line.Contains("<end>"))
                        {
                            storyData.Add(line);
                            break;
                        }
                        if(line.Contains("<img>"))
                        {
                            storyData.Add(line);
                        }
                        else if(line.Contains("<mov>"))
                        {
                            storyData.Add(line);
                        }
                        else if(line.Contains("<branch>"))
                        {
                            storyData.Add(line);
                        }
                        else if(line.Contains("<boss>"))
                        {
                            storyData.Add(line);
                        }
                        else if(line.Contains("<say>"))
                        {
                            storyData.Add(line);
                        }
                        else if(string.IsNullOrWhiteSpace(line))
                        {
                            Debug.Log("hogehoge");
                            // A blank line closes the gathered text; with none gathered it adds an
                            // empty entry, which StoryProceed handles by hiding the name.
                            storyData.Add(storytxt);
                            storytxt = "";
                        }
                        else
                        {
                            // Plain lines keep their line breaks: "Hello", "World" and then a
                            // blank line give one entry "Hello\nWorld\n".
                            line += "\n";
                            storytxt += line;
                        }
                        
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            // A section that can't be read ends at once, as at an <end> line.
            storyData.Add("<end>");
        }

    }

    /// <summary>
    /// Subscribed to the player's loopPointReached, so it runs when the clip ends; clearing
    /// isMovieWatching lets Down advance again.
    /// </summary>
    public void FinishPlayingVideo(VideoPlayer vp)
    {
        videoPlayer.Stop();
        isMovieWatching = false;
    }
    
    /// <summary>
    /// Loads an image file fully into memory and makes a sprite of it with its pivot at the
    /// bottom-left.
    /// </summary>
    private Sprite ReadTexture(string path)
    {
        // バイナリファイルを開く
        BinaryReader binaryReader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
        byte[] dat=binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
        binaryReader.Close();

        // Bytes 16..23 of a PNG are the header's big-endian width and height; each loop builds a
        // number byte by byte, so 00 00 07 80 gives ((0*256+0)*256+7)*256+128 = 1920.
        int pos = 16;
        int width = 0;
        // 16バイト(0x10)から始まる4バイト(int値)を読み取って、テクスチャの幅を計算
        for(int i = 0; i < 4; i++)
            width = width * 256 + dat[pos++];
        int height = 0;
        // 20バイト(0x14)から始まる4バイト(int値)を読み取って、テクスチャの高さを計算
        for (int i = 0; i < 4; i++)
            height = height * 256 + dat[pos++];

        Texture2D texture = new Texture2D(width, height);
        // LoadImage resizes the texture to the decoded image, so the header values only set the
        // starting size.
        texture.LoadImage(dat);
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
    }

    /// <summary>
    /// Types x into the text view one character every 50 ms. It is started without being awaited,
    /// so it runs beside Update, and isTextReading is its only link to StoryProceed.
    /// </summary>
    private async Task CreateScript(string x)
    {
        isTextReading = true;

        string output = "";
        int waitTimeChar = 50;

        // A 20-character line takes about 20 × 50 = 1000 ms.
        foreach (char letter in x)
        {
            // Cleared by StoryProceed on a key press: the full line is shown and typing stops.
            if(!isTextReading)
            {
                output = x;
                text.text = output;
                break;
            }
            
            output += letter.ToString();
            this.text.text = output;

            // Characters equal to this one-character string are added with no delay.
            if("ã€€" != letter.ToString())
            {
                await Task.Delay(waitTimeChar);            
            }
        }

        // Cleared at the end so the next Down advances instead of finishing text.
        isTextReading = false;
    }

}
