// Does MelonLoader's and the game's part: loads QuestFreecam, has the game spawn the player's rig,
// and plays one short session of controller input frame by frame.
using StandIn;
using UnityEngine;

// Loads the mod's assembly, opens the menu and spawns the player's rig, then feeds a scripted run
// of controller states. Each state is held for a set time, and after each one the code prints
// where the headset camera sits and looks, and where the player's rig stands.
MelonLoader.MelonMod.Load(typeof(QuestFreecam.FreecamController).Assembly);
Game.OpenMenu();
var rig = Game.Spawn();
var camera = rig.ControllerRig.headset.GetComponent<Camera>();
var left = Game.Xr.LeftController;
var right = Game.Xr.RightController;

Step("spawned", 0.5f, () => { });
Step("toggle chord pressed", 0.1f, () => left.GripButton = left.JoystickButton = true);
Step("toggle chord released", 0.1f, () => left.GripButton = left.JoystickButton = false);
Step("left stick forward for 1 s", 1f, () => left.Joystick2DAxis = new(0f, 1f));
Step("right stick turned for 0.5 s", 0.5f, () => (left.Joystick2DAxis, right.Joystick2DAxis) = (Vector2.zero, new(1f, 0f)));
Step("recentre (left X)", 0.1f, () => (right.Joystick2DAxis, left.AButton) = (Vector2.zero, true));
Step("recentre released", 0.1f, () => left.AButton = false);
Step("toggle chord pressed", 0.1f, () => left.GripButton = left.JoystickButton = true);
Step("toggle chord released", 0.1f, () => left.GripButton = left.JoystickButton = false);

// Inputs stay as set until a later step changes them, so each step's input carries into the next.
// For example, 0.5 s runs 25 frames of 0.02 s each.
void Step(string name, float seconds, Action input)
{
    input();
    Game.Frames(seconds);
    var eye = camera.transform;
    Console.WriteLine($"{name}: camera {Show(eye.position)} looking {Show(eye.forward)}, player {Show(rig.transform.position)}");
}

static string Show(Vector3 value) => $"({value.x:0.00}, {value.y:0.00}, {value.z:0.00})";
