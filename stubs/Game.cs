// Stand-in for the football game's match types that HeadHunter2 reads and patches (no game logic).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace FM.Match
{
    public class CharacterSetup
    {
        public long uniqueID;
        public int ethnicity;
        public int skinTone;
        public Color hairColour;
    }

    /// <summary>A player's 3D rig in the match.</summary>
    public class PlayerVisuals3D : MonoBehaviour
    {
        public CharacterSetup m_characterSetup = new CharacterSetup();
        public int SubstituteCalls;

        /// <summary>The game calls this when the player comes on or goes off; kept out of line so a patch can hook it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSubstitute(bool isSubstitute, bool instant, int index) { SubstituteCalls++; }
    }

    /// <summary>The animator-side part of a match rig.</summary>
    public class AnimatorCharacterVisuals3D : MonoBehaviour { }

    public class MatchSetup
    {
        public Il2CppReferenceArray<SI.Match.MatchEntitySetup> Entities = new Il2CppReferenceArray<SI.Match.MatchEntitySetup>(0);
    }

    public class MatchPlaybackController : MonoBehaviour
    {
        public int EntityCount;
        public MatchSetup Setup;
    }
}

namespace SI.Match
{
    public enum MatchEntityKind { Ball, Player, Referee, Official }

    public class MatchEntitySetup
    {
        public MatchEntityKind kind;
        public long uniqueID;
        public int teamIndex;
        public int shirtNumber;
        public string shirtName;
        public bool isWearingGoalKeeperKit;
    }
}
