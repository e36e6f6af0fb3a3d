/*
 * Runs the example game's scripts one after another and prints what each changed: the menu buttons
 * switch scenes and zoom the camera, the order manager spawns boxes and keeps a static score, the
 * box counter is reached through its static Instance, the audio manager swaps clips on one
 * AudioSource, and the joke cube and desk change textures and sprites as frames pass. Spawned
 * objects are found again in EngineHost.SceneObjects by their "(Clone)" names.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

// Does the host's part: builds what the scenes would hold, fills the Inspector fields, presses the
// buttons and ticks frames on the engine stand-in.
Console.OutputEncoding = System.Text.Encoding.UTF8;
void Frames(int count) { for (var i = 0; i < count; i++) EngineHost.Frame(0.1f); }

var menu = new GameObject("Main Camera").AddComponent<MenuButtons>();
menu.mainCamera = menu.gameObject.AddComponent<Camera>();
menu.GoToCredits();
Console.WriteLine("Credits -> " + SceneManager.GetActiveScene().name);
menu.GoToMenu();
Console.WriteLine("Menu -> " + SceneManager.GetActiveScene().name);
menu.PlayGame();
Console.WriteLine("Play -> " + SceneManager.GetActiveScene().name);
menu.GoToMenu();
menu.OnClickStartGame();
Frames(5);
// Printed after 0.5 s and again after 2 s in all, showing the field of view and scene during and
// after the start.
Console.WriteLine($"Start game: zooming, field of view {menu.mainCamera.fieldOfView:0.0}, scene {SceneManager.GetActiveScene().name}");
Frames(15);
Console.WriteLine($"Start game: field of view {menu.mainCamera.fieldOfView:0.0}, scene {SceneManager.GetActiveScene().name}");

var boxPrefab = new GameObject("Box");
boxPrefab.AddComponent<OrderActions>();
var emojiObject = new GameObject("EmojiSetter");
emojiObject.transform.SetParent(boxPrefab.transform);
// emojiText is the TextMeshProUGUI on the same child, which GetComponentInChildren finds on each
// clone below.
emojiObject.AddComponent<EmojiSetter>().emojiText = emojiObject.AddComponent<TextMeshProUGUI>();
var orders = new GameObject("OrderManager").AddComponent<OrderManager>();
orders.boxPrefab = boxPrefab;
orders.boxContainer = new GameObject("Boxes").transform;
for (var i = 0; i < 3; i++)
{
    orders.GenerateOrder();
    // Last picks the box this GenerateOrder call made, since earlier boxes carry the same clone
    // name.
    var box = EngineHost.SceneObjects.Last(go => go.name == "Box(Clone)");
    Console.WriteLine($"Order {i + 1}: {box.GetComponentInChildren<TextMeshProUGUI>().text} named '{box.GetComponent<OrderActions>().orderName}'");
}
// Score is static on OrderManager, so it is read, set and reset through the type, not the
// instance.
OrderManager.SetScore(OrderManager.GetScore() + 10);
Console.WriteLine("Score: " + OrderManager.GetScore());
OrderManager.ResetScore();
Console.WriteLine("Score after reset: " + OrderManager.GetScore());

var counter = new GameObject("BoxCounter").AddComponent<BoxCounter>();
// These calls reach the counter through the static BoxCounter.Instance rather than the local.
BoxCounter.Instance.IncrementCounter();
BoxCounter.Instance.IncrementCounter();
Console.WriteLine("Boxes counted: " + BoxCounter.Instance.BoxesDestroyed);

var audioObject = new GameObject("AudioManager");
// The AudioSource sits on the same object as the manager, so source.clip shows which clip the
// manager last put on it.
var source = audioObject.AddComponent<AudioSource>();
var audio = audioObject.AddComponent<AudioManager>();
audio.backgroundMusic = new AudioClip { name = "background" };
audio.soundForClap = new AudioClip { name = "clap" };
audio.soundForBuu = new AudioClip { name = "boo" };
audio.soundForGrip = new AudioClip { name = "grip" };
audio.PlaySoundBackgroud();
Console.WriteLine("Playing: " + source.clip.name);
audio.PlaySoundForLaught();
Console.WriteLine("Playing: " + source.clip.name);

var joke = new GameObject("JokeCube").AddComponent<joke_controller>();
joke.cubeMaterial = new Material();
joke.textures = new[] { new Texture { name = "joke_a" }, new Texture { name = "joke_b" } };
joke.imageChangeTime = 0.5f;
var jokePrefab = new GameObject("Joke");
jokePrefab.AddComponent<PickUpJoke>();
var desk = new GameObject("Desk").AddComponent<desk_controller>();
desk.prefabJoke = jokePrefab;
desk.mainJoke = new GameObject("MainJoke");
desk.mainJoke.AddComponent<SpriteRenderer>();
desk.sprites = new[] { new Sprite { name = "sprite_a" }, new Sprite { name = "sprite_b" } };
desk.imageChangeTime = 1f;
// After one frame, looks for a Joke clone made from prefabJoke; FirstOrDefault gives null when
// there is none.
Frames(1);
GameObject spawned = EngineHost.SceneObjects.FirstOrDefault(go => go.name == "Joke(Clone)");
Console.WriteLine("Spawned joke: " + (spawned != null ? spawned.name : "none"));
// Eleven more frames make 1.2 s in all: past two 0.5 s texture intervals and one 1 s sprite
// interval.
Frames(11);
Console.WriteLine("Texture now: " + joke.cubeMaterial.mainTexture.name + ", sprite now: " + desk.mainJoke.GetComponent<SpriteRenderer>().sprite.name);
// The == comparison uses Unity's overloaded equality, which is true for a destroyed object even
// though the reference is still held.
Console.WriteLine("Spawned joke destroyed: " + (spawned == null));

// Placed at the origin with no rotation; the same destroyed-object check then shows whether
// deliverJoke removed it.
var delivered = UnityEngine.Object.Instantiate(jokePrefab, new Vector3(0, 0, 0), Quaternion.identity);
delivered.GetComponent<PickUpJoke>().deliverJoke();
Console.WriteLine("Delivered joke gone: " + (delivered == null));
