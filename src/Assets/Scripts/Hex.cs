using System;
using System.Collections.Generic;
using System.Linq;
using Spine;
using Spine.Unity;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


/// <summary>
/// One board tile. Holds its current type, a pending type and its grid position, and plays the
/// Spine idle or transition animation that fits the type.
/// </summary>
public class Hex : MonoBehaviour
{
    // central state
    public HexType type;
    public HexType nextType = HexType.None;
    public HexType lastType = HexType.None;

    //only for spread type
    public bool singleCycleSpread = true;

    // Idle Animations
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string baseIdle;
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string startIdle;
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string startIdle_alt;
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string goalIdle;
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string goalIdle_alt;
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string goalIdle_left;
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string goalIdle_right;
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string goalIdle_up;
    [SpineAnimation] // these animation slots show up as dropdown ".
    public string goalIdle_down;
    [SpineAnimation] // these animation slots show up as dropdown .
    public string spreadIdle;
    [SpineAnimation] // these animation slots show up as dropdown .
    public string slowIdle;

    [SpineAnimation] // these animation slots show up as dropdown .
    public string slowToSpread =  null;
    [SpineAnimation] // these animation slots show up as dropdown .
    public string baseToSpread =  null;
    [SpineAnimation] // these animation slots show up as dropdown .
    public string goalToBase =  null;
    [SpineAnimation] // these animation slots show up as dropdown .
    public string startToSpread =  null;
    [SpineAnimation] // these animation slots show up as dropdown .

    public string spreadToBase =  null;

    //shield idles
    [SpineAnimation] public string shieldedIdle;
    [SpineAnimation] public string shieldedIdle_left;
    [SpineAnimation] public string shieldedIdle_right;
    [SpineAnimation] public string shieldedIdle_up;
    [SpineAnimation] public string shieldedIdle_down;

    [SpineAnimation] public string shieldedToGoal;

    // grouped idles
    [SpineAnimation] public string groupedIdleDefault;
    [SpineAnimation] public string groupedIdleLL;
    [SpineAnimation] public string groupedIdleLR;
    [SpineAnimation] public string groupedIdleUL;
    [SpineAnimation] public string groupedIdleUR;
    [SpineAnimation] public string groupedIdleL;
    [SpineAnimation] public string groupedIdleR;
    [SpineAnimation] public string groupedIdleU;
    [SpineAnimation] public string groupedIdleD;
    [SpineAnimation] public string groupedToSpread;

    //disabler stuff
    [SpineAnimation] public string disablerIdle;
    [SpineAnimation] public string disablerToDisabled;
    [SpineAnimation] public string disablerToSpread;

    [SpineAnimation] public string disabledIdle;
    [SpineAnimation] public string disabledIdleAlt;
    [SpineAnimation] public string disabledToSpread;
    [SpineAnimation] public string spreadToDisabled;

    [SpineAnimation] public string emptyIdle;

    [SpineAnimation] public string happyVictory;
    [SpineAnimation] public string happyVictory_alt;

    // Gameplay control stuff
    public bool seeded = false;
    public bool goal = false;

    public bool inTransition = false;
    public bool hasSpread = false; //did we spread yet
    public bool hasRetracted = false; //did we retract yet

    public int hopsFromGoal = 0;
    public int tickSetFrame = 0;

    //grouped family partner
    public Hex familyIdlePartner = null;

    //growth logic tracking
    public int ticksTilGrowth;
    public int ticksTilRetract = 0;
    public bool wasShielded = false; //did I ever have a shield that broke off

    //positional information
    public int x = 0;
    public int y = 0;

    //gameobject reference
    public GameObject obfuscatePrefab;
    public GameObject shieldPrefab;
    public GameObject groupedPrefab;
    public GameObject explosionPrefab;
    public GameObject slowPrefab;
    public GameObject disablerPrefab;
    private GameObject obfuscateParticle = null;

    public bool isObfuscated = false;
    public bool changedThisFrame = false;
    public bool recentlyUnshielded = false;


    /// <summary>
    /// Each Hex overwrites this in Start, so it holds whichever hex started last, and it stays null
    /// until one has.
    /// </summary>
    public static Hex any = null;

    //object pooling stuff
    public bool aliveInPool = false;


    [NonSerialized]
    public List<Hex> neighbors = new List<Hex>();

    private void Start()
    {
        any = this; // just for function calls that want one




    }

    /// <summary>
    /// Puts a pooled hex back to its spawn defaults. A fresh neighbors list is assigned rather than
    /// the old one cleared, so any other holder of the old list keeps its contents.
    /// </summary>
    public void Reset()
    {
        GetComponent<SkeletonAnimation>().skeleton.SetToSetupPose();
        aliveInPool = false;

        nextType = HexType.None;
        lastType = HexType.None;

        seeded = false;
        goal = false;
        inTransition = false;
        hasSpread = false;
        hasRetracted = false;
        wasShielded = false;
        isObfuscated = false;
        changedThisFrame = false;
        singleCycleSpread = true;
        hopsFromGoal = 0;
        tickSetFrame = 0;
        neighbors = new List<Hex>();

        // Growth countdown restarts at 4 ticks for every reused hex.
        ticksTilGrowth = 4;
        ticksTilRetract = 0;

        x = 0;
        y = 0;
        recentlyUnshielded = false;
    }


    /// <summary>
    /// Spreads distances outward by recursion. A neighbor is revisited only when this path is
    /// strictly shorter, so on a cyclic grid every call lowers some count and the walk ends. Hexes
    /// not yet reached need a large hopsFromGoal first: a default of 0 is never lowered. Example:
    /// the goal is called with 0, a neighbor at 99 becomes 1, its neighbor at 99 becomes 2, and a
    /// neighbor already at 1 is left alone.
    /// </summary>
    public void CalculateHopsFromGoal(int hops) //done here just because I don't keep a hardcoded grid map (could do if the data stayed static though, but I like the file size of just a string)
    {
        hopsFromGoal = hops;
        foreach (Hex neighbor in neighbors)
        {
            if (neighbor.hopsFromGoal > hopsFromGoal + 1)
            {
                neighbor.CalculateHopsFromGoal(hopsFromGoal + 1);
            }
        }
    }

    // acceptable Type conversions
    /*
     * Base -> Spread
     * Spread -> Base
     * Start -> Spread (basically the same)
     * Goal -> Retract
     * Unshielded -> Goal
     * Shielded -> Goal
     * 
     */
    public void TransitionToType(HexType newType)
    {
        //first character-size checks when we first have requested a new type
        if(newType == nextType || newType == type)
        {
            return; //bail when we already know where we are going before processing, or we can't get there from here
        }

        // Once a hex is in Retract it never moves to Spread through this method.
        if(type == HexType.Retract && newType == HexType.Spread) //you can't go from Retract to Spread, stop it
        {
            return;
        }

        // While in Retract, every request is ignored until hasRetracted becomes true.
        if(type == HexType.Retract && !hasRetracted) //after the initial death, you can't be bothered to move backwards
        {
            return;
        }

        // Recording the target first makes a second request for it in the same frame stop at the
        // first check.
        nextType = newType;
        changedThisFrame = true;

        // first do my animations
        Spine.AnimationState anim = GetComponent<SkeletonAnimation>().state;
        if(anim.GetCurrent(0) != null)
        {
            anim.GetCurrent(0).TrackTime = 0;
        }
        anim.ClearTracks(); // dump the old one (if there was one)

        // one off hand coded things between exact types, all self-play and complete on their own think
        if ((type == HexType.Base) && (newType == HexType.Spread))
        {

            AkSoundEngine.PostEvent("Happy_Squeels", gameObject);
            anim.SetAnimation(0, baseToSpread, false);
            hasSpread = false;
        }
        else if (type == HexType.Slow && newType == HexType.Spread)
        {

            AkSoundEngine.PostEvent("Green_To_Pink", gameObject);
            anim.SetAnimation(0, slowToSpread, false);
            // Only this path clears singleCycleSpread; leaving Spread for Retract or Disable sets
            // it back to true.
            singleCycleSpread = false;
            hasSpread = false;
        }
        else if (type == HexType.Grouped && newType == HexType.Spread)
        {
            AkSoundEngine.PostEvent("Family_Happiness", gameObject);
            anim.SetAnimation(0, groupedToSpread, false);
            hasSpread = false;
        }
        else if (type == HexType.Goal && newType == HexType.Retract)
        {
            AkSoundEngine.PostEvent("Happiness_Retracting", gameObject);
            anim.SetAnimation(0, goalToBase, false);
            hasRetracted = false;
        }else if(type == HexType.Disabler && newType == HexType.Disable)
        {
            AkSoundEngine.PostEvent("Purple_Sleep", gameObject);
            anim.SetAnimation(0, disablerToDisabled, false);
            hasRetracted = false;
        }else if(type == HexType.Disabler && newType == HexType.Spread)
        {
            AkSoundEngine.PostEvent("Happy_Squeels", gameObject);
            anim.SetAnimation(0, disablerToSpread, false);
            hasRetracted = false;
        }else if(type == HexType.Disabled && newType == HexType.Spread)
        {
            AkSoundEngine.PostEvent("Happy_Squeels", gameObject);
            anim.SetAnimation(0, disabledToSpread, false);
        }
        else if ((type == HexType.Start) && (newType == HexType.Spread))
        {
            AkSoundEngine.PostEvent("Blue_To_Pink", gameObject);
            anim.SetAnimation(0, startToSpread, false);
            hasSpread = false;
        }
        else if (type == HexType.Spread && newType == HexType.Retract)  //granted this is transition only into 'off state', but it has some off metadata (especially this transition)
        {
            AkSoundEngine.PostEvent("Retract_Grunts", gameObject);
            anim.SetAnimation(0, spreadToBase, false);
            inTransition = true;
            hasRetracted = false;
            singleCycleSpread = true; //this being true is how we know to use retract->fixed tail transition in shaders, and not retract->baseq
        }
        else if(type == HexType.Spread && newType == HexType.Disable)
        {
            AkSoundEngine.PostEvent("Grey", gameObject);
            anim.SetAnimation(0, spreadToDisabled, false);
            inTransition = true;
            hasRetracted = false;
            singleCycleSpread = true; //this being true is how we know to use retract->fixed tail transition in shaders, and not retract->baseq
        }
        else if (type == HexType.Shielded && newType == HexType.Goal)
        {
            AkSoundEngine.PostEvent("Super_Angry", gameObject);
            anim.SetAnimation(0, shieldedToGoal, false);
            hasRetracted = false;
            recentlyUnshielded = true;
        }
        else // others
        {
            JumpToType(newType); // no hand-coded transition: straight to the new type's idle
            return;
        }



        // type changes now, while the transition animation is still playing, so game logic already
        // sees the new type and lastType holds the old one.
        UpdateData(newType);
        // jump to idle on end of the animation (except for Trigger_Peer, we also hint that in shader code to do no pair logic when there)
        anim.Tracks.Items[0].Complete += onCompleteJumpToNextType;
    }


    /// <summary>
    /// Runs once per track entry. It starts the loop at a random point in [0, Duration), so hexes
    /// whose idles begin in the same frame do not play in step.
    /// </summary>
    private void onStartRandomizeTime(TrackEntry trackEntry)
    {
        trackEntry.Start -= onStartRandomizeTime;
        trackEntry.TrackTime = UnityEngine.Random.Range(0f, trackEntry.Animation.Duration);
    }

    // when we jump to a new Type
    private void onCompleteJumpToNextType(TrackEntry trackEntry)
    {
        trackEntry.Complete -= onCompleteJumpToNextType; // self-destruct myself after "Previous type" ends
        inTransition = false;
        PlayProperIdle(false);
    }

    /// <summary>
    /// If no transition is pending, nextType is None and the hex becomes None.
    /// </summary>
    public void JumpToNextType()
    {
        JumpToType(nextType);
    }
    public void JumpToType(HexType newType)
    {
        changedThisFrame = true;
        UpdateData(newType);
        PlayProperIdle(true);
    }

    /// <summary>
    /// Clearing nextType lets a later request for this same type pass the first check in
    /// TransitionToType.
    /// </summary>
    private void UpdateData(HexType newType)
    {
        lastType = type;
        type = newType;
        nextType = HexType.None;

        tickSetFrame = Time.frameCount; // to avoid recalculation in a frame
    }

    public void ToggleObfuscate()
    {
        isObfuscated = !isObfuscated;

        Debug.Log("Hex[" + x + "," + y + "]" + " isObfuscated["+isObfuscated+"]");

        // Instantiate particle, children the particle
        if (isObfuscated)
        {
            // The particle is parented to the hex's parent, not the hex. It sits at the same local
            // position, 1 unit lower on z.
            obfuscateParticle = Instantiate(obfuscatePrefab);
            obfuscateParticle.transform.SetParent(gameObject.transform.parent);
            obfuscateParticle.transform.localPosition = new Vector3(gameObject.transform.localPosition.x, gameObject.transform.localPosition.y, gameObject.transform.localPosition.z - 1f);
        }
        else // Unobfuscate, destroy particle
        {
            if (obfuscateParticle != null)
            {
                Destroy(obfuscateParticle);
                obfuscateParticle = null;
            }
        }
    }

    //this only plays a repeated idle of the current type animation
    public void PlayProperIdle(bool startRandom)
    {
        Spine.AnimationState anim = GetComponent<SkeletonAnimation>().AnimationState;
        SphereCollider collider = GetComponent<SphereCollider>();
        anim.ClearTracks();
        string idleToPlay = emptyIdle;
        bool overrideVisibility = true;

        // Clicks are only taken in editor mode, or on a Start hex (enabled below).
        if (Gameplay.master.editorMode)
        {
            collider.enabled = true;
        }
        else
        {
            collider.enabled = false;
        }

        // One draw is shared by every branch. For Goal the odds are 1% alt, 59% plain and 10% for
        // each direction. For Shielded they are 60% plain and 10% for each direction.
        float rand = UnityEngine.Random.value;


        if ((type == HexType.Start))
        {
            collider.enabled = true;
            if (rand < 0.2f)
            {
                idleToPlay = startIdle_alt;
            }
            else
            {
                idleToPlay = startIdle;
            }
        }else if(type == HexType.Disabler)
        {
            idleToPlay = disablerIdle;
        }
        else if ((type == HexType.Goal || type == HexType.Unshielded) && (!recentlyUnshielded))
        {
            if (rand < 0.01f)
            {
                idleToPlay = goalIdle_alt;
            }
            else if (rand < 0.6)
            {
                idleToPlay = goalIdle;
            }
            else if (rand < 0.7)
            {
                idleToPlay = goalIdle_left;
            }
            else if (rand < 0.8)
            {
                idleToPlay = goalIdle_right;
            }
            else if (rand < 0.9)
            {
                idleToPlay = goalIdle_up;
            }
            else if (rand < 1f)
            {
                idleToPlay = goalIdle_down;
            }

            
            if(type == HexType.Unshielded)
            {
                type = HexType.Goal;
            }
        }
        else if (type == HexType.Shielded)
        {
            if (rand < 0.6)
            {
                idleToPlay = shieldedIdle;
            }
            else if (rand < 0.7)
            {
                idleToPlay = shieldedIdle_left;
            }
            else if (rand < 0.8)
            {
                idleToPlay = shieldedIdle_right;
            }
            else if (rand < 0.9)
            {
                idleToPlay = shieldedIdle_down;
            }
            else if (rand < 1f)
            {
                idleToPlay = shieldedIdle_up;
            }
        }
        else if ((type == HexType.Base) || (type == HexType.Retract))
        {
            idleToPlay = baseIdle;
        }
        else if (type == HexType.Grouped)
        {
            if (familyIdlePartner == null)
            {
                idleToPlay = groupedIdleDefault;
            }
            else
            {
                // Any direction string not listed falls back to the default grouped idle.
                switch (Gameplay.master.FigureNeighborDir(this, familyIdlePartner))
                {
                    case "UL":
                        idleToPlay = groupedIdleUL;
                        break;
                    case "LL":
                        idleToPlay = groupedIdleLL;
                        break;
                    case "UR":
                        idleToPlay = groupedIdleUR;
                        break;
                    case "LR":
                        idleToPlay = groupedIdleLR;
                        break;
                    case "U":
                        idleToPlay = groupedIdleU;
                        break;
                    case "D":
                        idleToPlay = groupedIdleD;
                        break;
                    case "L":
                        idleToPlay = groupedIdleL;
                        break;
                    case "R":
                        idleToPlay = groupedIdleR;
                        break;
                    default:
                        idleToPlay = groupedIdleDefault;
                        break;
                }

                if (startRandom)
                {
                    anim.Start -= onStartRandomizeTime;
                }
            }
        }else if(type == HexType.Slow)
        {
            idleToPlay = slowIdle;
        }
        else if (type == HexType.Spread)
        {
            idleToPlay = spreadIdle;
        }
        else if (type == HexType.Disabled || (type == HexType.Disable && hasRetracted))
        {
            if (hasRetracted)
            {
                type = HexType.Disabled;
            }
            if(rand < 0.95)
            {
                idleToPlay = disabledIdle;
            }
            else
            {
                idleToPlay = disabledIdleAlt;
            }
        }
        else if (type == HexType.None)
        {
            // Only None hides the visual child. It also gets no Complete handler, so an empty hex
            // does not keep re-picking its idle.
            overrideVisibility = false;
        }
        else
        {
            Debug.Log("[" + x + "," + y + "]" + " has weird type [" + type.ToString() + "]");
        }


        if(lastType != type)
        {
            if(obfuscateParticle != null)
            {
                Destroy(obfuscateParticle); //to avoid the case where the particle lingers but the hex has changed, we have to force get rid of the particle
            }
        }
        anim.SetAnimation(0, idleToPlay, true);
        // Child 0 is the visual: it is shown for every type except None.
        gameObject.transform.GetChild(0).gameObject.SetActive(overrideVisibility);

        if (startRandom)
        {
            // Subscribing after SetAnimation attaches the handler to the new entry, not the
            // cleared one.
            anim.Tracks.Items[0].Start += onStartRandomizeTime;
        }

        if (type != HexType.None)
        {
            anim.Tracks.Items[0].Complete += onCompleteJumpToNextType;
        }

        GetComponent<SkeletonAnimation>().Update(0f); //so it doesn't stay fully played on bad progression
        // Recording the type just played makes the next call destroy the particle only when the
        // type really changes.
        lastType = type;
    }

    /// <summary>
    /// The particle belongs to the hex's parent, so destroying the hex does not remove it; it has
    /// to be destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        if (obfuscateParticle != null)
        {
            Destroy(obfuscateParticle);
        }

        Spine.AnimationState anim = GetComponent<SkeletonAnimation>().state;
        anim.ClearTracks();
        GetComponent<SkeletonAnimation>().StopAllCoroutines();
    }

    public void SetScale(float scale)
    {
    }
}
