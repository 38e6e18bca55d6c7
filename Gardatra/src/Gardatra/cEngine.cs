/*
 * Gathers the engine's shared enumerations: alignment and anchoring, box corners and planes, input
 * keys, renderer, texture and vertex layouts, languages, sound channel slots, and game object
 * kinds. Many are bit flags meant to be combined with |, and one derives its bits from another
 * enum. Several give a second name to an existing value, so distinct names do not always mean
 * distinct numbers. Members without explicit values count up from the previous one, so inserting a
 * member renumbers everything after it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Gardatra
{
    /// <summary>
    /// Each value is its own bit, so values can be OR'd, except ALIGN_CENTRE, which is 0 and sets
    /// no bit. LEFT, RIGHT and TOP use the same numbers as ANCHOR_LEFT, ANCHOR_RIGHT and
    /// ANCHOR_TOP.
    /// </summary>
    internal enum eAlign
    {
        ALIGN_LEFT = 1,
        ALIGN_RIGHT = 2,
        ALIGN_CENTRE = 0,
        ALIGN_TOP = 16,
        ALIGN_SCALE = 64,
    };

    /// <summary>
    /// The index encodes the corner: bit 0 is right, bit 1 is top, bit 2 is far. For example,
    /// CORNER_FAR_TOP_LEFT is 6, binary 110.
    /// </summary>
    internal enum eCorner
    {
        CORNER_NEAR_BOT_LEFT,
        CORNER_NEAR_BOT_RIGHT,
        CORNER_NEAR_TOP_LEFT,
        CORNER_NEAR_TOP_RIGHT,
        CORNER_FAR_BOT_LEFT,
        CORNER_FAR_BOT_RIGHT,
        CORNER_FAR_TOP_LEFT,
        CORNER_FAR_TOP_RIGHT
    };

    /// <summary>
    /// One bit per key colour, so a set of keys fits in one int. For example, KEY_RED | KEY_BLUE is
    /// 5.
    /// </summary>
    internal enum eKeyType
    {
        KEY_INVALID = 0,
        KEY_RED = ( 1 << 0 ),
        KEY_GREEN = ( 1 << 1 ),
        KEY_BLUE = ( 1 << 2 ),
        KEY_YELLOW = ( 1 << 3 )
    };

    public enum eStateAction
    {
        ACTION_START = 0,
        ACTION_END = 1,
        ACTION_UPDATE = 2,
        ACTION_DRAW =3 ,
        ACTION_SUSPEND = 4,
        ACTION_RESUME = 5,
        ACTION_USER =  6,
        
    };

    /// <summary>
    /// Later members count up from 0x10000001, so MSG_SPLASH_FINISHED is 0x10000005.
    /// </summary>
    internal enum eMsg
    {
        MSG_START_FRONTEND = 0x10000001,
        MSG_SUSPEND,
        MSG_RESUME,
        MSG_START_GAME,
        MSG_SPLASH_FINISHED,
    };

    internal enum ePlane
    {
        PLANE_TOP,
        PLANE_BOT,
        PLANE_LEFT,
        PLANE_RIGHT,
        PLANE_NEAR,
        PLANE_FAR,
    };

    /// <summary>
    /// The touch keys are 1 to 5, CE_KEY_F1 is 6, KEY_OK is 7 and KEY_MOUSE is 8. KEY_1 is a second
    /// name for 1.
    /// </summary>
    internal enum eKey
    {
	    CE_TOUCH_1  = 1,
	    CE_TOUCH_2,
	    CE_TOUCH_3,
	    CE_TOUCH_4,
	    CE_TOUCH_5,
	    CE_KEY_F1,
	    KEY_OK,
	    KEY_MOUSE,
	    KEY_1 = CE_TOUCH_1,
    };

    /// <summary>
    /// One bit per hole kind, so a set of hole kinds can be held in one int. PLAYER_HOLE_INVALID
    /// takes bit 0 rather than the value 0.
    /// </summary>
    internal enum ePlayerHoleType
    {
	    PLAYER_HOLE_INVALID = ( 1<<0 ),
	    PLAYER_HOLE_UP = ( 1<<1 ),
	    PLAYER_HOLE_DOWN = ( 1<<2 ),
	    PLAYER_HOLE_FIRE = ( 1<<3 ),
	    PLAYER_HOLE_DEATH = ( 1<<4 ),
	    PLAYER_HOLE_TARGET = ( 1<<5 ),
	    PLAYER_HOLE_END = ( 1<<6 ),
	    PLAYER_HOLE_RIGHT = ( 1<<7 ),
	    PLAYER_HOLE_LEFT = ( 1<<8 ),
	    PLAYER_HOLE_CAMERA = ( 1<<9 ),
	    PLAYER_HOLE_UP_DYNAMIC = ( 1<<10 ),
	    PLAYER_HOLE_FOLLOW_ZONE = ( 1<<11 ),
	    PLAYER_HOLE_MOVE_ZONE = ( 1<<12 ),
	    PLAYER_HOLE_RAIN = ( 1<<13 ),
	    PLAYER_HOLE_CONTROL_ZONE = ( 1<<14 ),
    };

    /// <summary>
    /// Starts at 1, so 0 is not a valid property type.
    /// </summary>
    internal enum ePropType
    {
	    PROP_TYPE_INT = 1,
	    PROP_TYPE_FLOAT,
	    PROP_TYPE_REF_ELEMENT,
	    PROP_TYPE_REF_SCENE,
	    PROP_TYPE_REF_TEMPLATE,
	    PROP_TYPE_STRING,
	    PROP_TYPE_BOOL,
	    PROP_TYPE_ENUM,
    };

    internal enum ceBlendMode
    {
	    CE_ALPHA,
	    CE_ALPHA_ADD,
	    CE_COLOR,
	    CE_ALPHA_SUB,
	    /// <summary>
	    /// Equals 4, one past the last real blend mode.
	    /// </summary>
	    CE_BLEND_MODE_MAX
    };

    /// <summary>
    /// The states run 1 to 6, so CE_RENDER_STATE_MAX is 7. CE_WRITE_DEPTH (3) and CE_MAX (7) are
    /// second names for existing values.
    /// </summary>
    internal enum ceRendrerState
    {
	    CE_BLEND = 1,
	    CE_DEPTH_TEST,
	    CE_DEPTH_WRITE,
	    CE_CULL_FACE,
	    CE_MATRIX_PALETTE,
	    CE_SCISSOR_TEST,
	    CE_RENDER_STATE_MAX,
	    CE_WRITE_DEPTH = CE_DEPTH_WRITE,
	    CE_MAX = CE_RENDER_STATE_MAX,
    };

    internal enum eGlaElement
    {
	    /// <summary>
	    /// Starts at 1, and ELEMENT_PARTICLE_EMITER ends at 21.
	    /// </summary>
	    ELEMENT_SPRITE = 1,
	    ELEMENT_SPRITE_POS,
	    ELEMENT_SPRITE_STATIC,
	    ELEMENT_PATH,
	    ELEMENT_RECTANGLE,
	    ELEMENT_GAME_OBJ,//this is a piece of game object
	    ELEMENT_POLY,
	    ELEMENT_MARKER,
	    ELEMENT_SPRITE_CLIP,
	    ELEMENT_TEXT_BOX,
	    ELEMENT_SCENE,
	    ELEMENT_EVENT,
	    ELEMENT_MULTI_SPRITE,
	    ELEMENT_SURFACE,
	    ELEMENT_ZONE,
	    ELEMENT_GROUP,
	    ELEMENT_POLY_TEXTURED,
	    ELEMENT_MODEL,
	    ELEMENT_AI_PATH,
	    ELEMENT_MODEL_V2,
	    ELEMENT_PARTICLE_EMITER,
    };

    internal enum eViewType
    {
	    VIEW_DEFAULT,
	    VIEW_CENTER_POINT,//refactor point
	    VIEW_ZOOM,
	    VIEW_CENTER_X,//move only
	    VIEW_CENTER_Y,//move only
	    VIEW_TRACKING,
    };

    internal enum eTexMax
    {
	    CE_TEXTURE_MAX = 8,
    };

    /// <summary>
    /// Bits 2, 3 and 7 are not assigned. IMAGE_CLAMP is 0x300, both clamp bits together.
    /// </summary>
    internal enum eImageFlags
    {
	    IMAGE_LINEAR_FILTER = ( 1 << 0 ),
	    IMAGE_TRILINEAR_FILTER = ( 1 << 1 ),
	    IMAGE_FLIP_Y = ( 1 << 4 ),
	    IMAGE_KEEP_SRC_FORMAT = ( 1 << 5 ),
	    IMAGE_CONVERT_TO_RGBA32 = ( 1 << 6 ),
	    IMAGE_CLAMP_U = ( 1 << 8 ),
	    IMAGE_CLAMP_V = ( 1 << 9 ),
	    IMAGE_CLAMP = ( IMAGE_CLAMP_U | IMAGE_CLAMP_V ),
    };

    internal enum eClear
    {
	    /// <summary>
	    /// Both buffers together are 3.
	    /// </summary>
	    CE_CLEAR_COLOR_BUFFER = ( 1 << 0 ),
	    CE_CLEAR_DEPTH_BUFFER = ( 1 << 1 ),
    };

    internal enum eFormat
    {
        /// <summary>
        /// The render-target entries are single bits from 1 to 128.
        /// </summary>
        RT_DEPTH_BUFFER 	= ( 1 << 0 ),
        RT_DEPTH_TEXTURE	= ( 1 << 1 ),
        RT_COLOR_BUFFER 	= ( 1 << 2 ),
        RT_COLOR_TEXTURE	= ( 1 << 3 ),
        RT_COLOR_565		= ( 1 << 4 ),
        RT_COLOR_888		= ( 1 << 5 ),
        RT_COLOR_8888		= ( 1 << 6 ),
        RT_STENCIL_BUFFER	= ( 1 << 7 ),
        /// <summary>
        /// ALPHA is 256, and the pixel formats after it count up sequentially to INVALID at 270, so
        /// they are not flags. For example, LUM (257) has the same bits as ALPHA | RT_DEPTH_BUFFER,
        /// so testing these values with &amp; gives misleading results.
        /// </summary>
        ALPHA = ( 1 << 8 ),
        LUM,
        LUM_ALPHA,
        RGB,
        RGBX,
        RGB565,
        RGBA,
        RGBA4444,
        RGBA_DXT3,
        DXT1,
        DXT3,
        DXT5,
        PVRTC2,
        PVRTC4,
        INVALID,
    };

    internal enum eWrite
    {
	    CE_WRITE_NONE = 0,
	    CE_WRITE_R = ( 1 << 0 ),
	    CE_WRITE_G = ( 1 << 1 ),
	    CE_WRITE_B = ( 1 << 2 ),
	    CE_WRITE_A = ( 1 << 3 ),
	    /// <summary>
	    /// Equals 15, all four channel bits.
	    /// </summary>
	    CE_WRITE_RGBA = ( CE_WRITE_R | CE_WRITE_G | CE_WRITE_B | CE_WRITE_A ),
    };

    internal enum eSoundType
    {
	    SOUND_INVALID,
	    SOUND_MOVER_START,
    };

    internal enum eVertexAtribute
    {
        /// <summary>
        /// ATTRIB_VERTEX is 0, ATTRIB_TEXCOORD0 to 7 are 3 to 10, and ATTRIB_MAX is 14.
        /// </summary>
        ATTRIB_VERTEX,
        ATTRIB_NORMAL,
        ATTRIB_COLOR,
        ATTRIB_TEXCOORD0,
        ATTRIB_TEXCOORD1,
        ATTRIB_TEXCOORD2,
        ATTRIB_TEXCOORD3,
        ATTRIB_TEXCOORD4,
        ATTRIB_TEXCOORD5,
        ATTRIB_TEXCOORD6,
        ATTRIB_TEXCOORD7,
        ATTRIB_TEXCOORD_LIGHTMAP,
        ATTRIB_BONE_WEIGHTS,
        ATTRIB_BONE_INDICIES,
        ATTRIB_MAX,
        /// <summary>
        /// Each alias is a second name for an existing attribute index, for example ATRIB_BONE_IDS
        /// is 13.
        /// </summary>
        ATRIB_NORMAL = ATTRIB_NORMAL,
        ATRIB_COLOUR = ATTRIB_COLOR,
        ATRIB_TEXCOORDS_0 = ATTRIB_TEXCOORD0,
        ATRIB_TEXCOORDS_4 = ATTRIB_TEXCOORD4,
        ATRIB_BONE_WIEGHTS = ATTRIB_BONE_WEIGHTS,
        ATRIB_BONE_IDS = ATTRIB_BONE_INDICIES,
    };

    internal enum eVertexAtributeFlag
    {
        /// <summary>
        /// Each flag is 1 shifted by its attribute index. For example, VFLAG_TEXCOORD0 is 1
        /// &lt;&lt; 3 = 8, and VFLAG_BONE_INDEX_ARRAY is 1 &lt;&lt; 13 = 8192.
        /// </summary>
        VFLAG_POSITION				= ( 1 << (int)eVertexAtribute.ATTRIB_VERTEX ),
        VFLAG_NORMAL				= ( 1 << (int)eVertexAtribute.ATTRIB_NORMAL ),
        VFLAG_COLOR					= ( 1 << (int)eVertexAtribute.ATTRIB_COLOR ),
        VFLAG_TEXCOORD0				= ( 1 << (int)eVertexAtribute.ATTRIB_TEXCOORD0 ),
        VFLAG_TEXCOORD1				= ( 1 << (int)eVertexAtribute.ATTRIB_TEXCOORD1 ),
        VFLAG_TEXCOORD2				= ( 1 << (int)eVertexAtribute.ATTRIB_TEXCOORD2 ),
        VFLAG_TEXCOORD3				= ( 1 << (int)eVertexAtribute.ATTRIB_TEXCOORD3 ),
        VFLAG_TEXCOORD4				= ( 1 << (int)eVertexAtribute.ATTRIB_TEXCOORD4 ),
        VFLAG_TEXCOORD5				= (1 << (int)eVertexAtribute.ATTRIB_TEXCOORD5 ),
        VFLAG_TEXCOORD6				= (1 << (int)eVertexAtribute.ATTRIB_TEXCOORD6 ),
        VFLAG_TEXCOORD7				= (1 << (int)eVertexAtribute.ATTRIB_TEXCOORD7 ),
        VFLAG_TEXCOORD_LIGHTMAP		= (1 << (int)eVertexAtribute.ATTRIB_TEXCOORD_LIGHTMAP ),
        VFLAG_BONE_WEIGHT_ARRAY		= (1 << (int)eVertexAtribute.ATTRIB_BONE_WEIGHTS ),
        VFLAG_BONE_INDEX_ARRAY		= (1 << (int)eVertexAtribute.ATTRIB_BONE_INDICIES ),
        /// <summary>
        /// Takes bit 14, the index of ATTRIB_MAX, which no attribute uses.
        /// </summary>
        VFLAG_POSITION_2D			= (1 << 14),
    };

    internal enum eSurfaceFormat
    {
        /// <summary>
        /// Runs 0 to 13, so SURFACE_FORMAT_MAX is 14.
        /// </summary>
        SURFACE_FORMAT_RGBA_8888,
        SURFACE_FORMAT_RGBA_5551,
        SURFACE_FORMAT_RGB_888,
        SURFACE_FORMAT_RGB_565,
        SURFACE_FORMAT_PVR_RGB_TC2,
        SURFACE_FORMAT_PVR_RGBA_TC2,
        SURFACE_FORMAT_PVR_RGB_TC4,
        SURFACE_FORMAT_PVR_RGBA_TC4,
        SURFACE_FORMAT_LUMALPHA_88,
        SURFACE_FORMAT_LUM_8,
        SURFACE_FORMAT_BGRA_8888,
        SURFACE_FORMAT_PALETTIZED,			// pallettized, 2, 4, and 8 bit.
        SURFACE_FORMAT_DXT,					// DXT, both 1 and 5.
        SURFACE_FORMAT_UNKNOWN,
        SURFACE_FORMAT_MAX,
    };

    internal enum eLanguage
    {
        /// <summary>
        /// LNG_EN is 0 and LNG_ZHT is 13.
        /// </summary>
        LNG_EN,
        LNG_FR,
        LNG_IT,
        LNG_DE,
        LNG_ES,
        LNG_CO,
        LNG_PT,
        LNG_BR,
        LNG_RU,
        LNG_PL,
        LNG_KO,
        LNG_JA,
        LNG_ZH,
        LNG_ZHT,
        /// <summary>
        /// LNG_CH equals LNG_BR (7) and LNG_ID equals LNG_KO (10), so code that branches on the
        /// value cannot tell these pairs apart.
        /// </summary>
        LNG_CH = LNG_BR,
        LNG_ID = LNG_KO,
    };

    internal enum eAnchor
    {
        /// <summary>
        /// Horizontal bits sit in the low nibble and vertical bits in the next. For example,
        /// ANCHOR_TOP_LEFT is 0x11 and ANCHOR_BASELINE_RIGHT is 0x42.
        /// </summary>
        ANCHOR_CENTRE = 0x0,
        ANCHOR_LEFT = 0x1,
        ANCHOR_RIGHT = 0x2,
        ANCHOR_TOP = 0x10,
        ANCHOR_BOTTOM = 0x20,
        ANCHOR_BASELINE = 0x40,
        ANCHOR_TOP_LEFT = ANCHOR_TOP|ANCHOR_LEFT,
        ANCHOR_TOP_RIGHT = ANCHOR_TOP|ANCHOR_RIGHT,
        ANCHOR_BOTTOM_LEFT = ANCHOR_BOTTOM|ANCHOR_LEFT,
        ANCHOR_BOTTOM_RIGHT = ANCHOR_BOTTOM|ANCHOR_RIGHT,
        ANCHOR_BASELINE_LEFT = ANCHOR_BASELINE|ANCHOR_LEFT,
        ANCHOR_BASELINE_RIGHT = ANCHOR_BASELINE|ANCHOR_RIGHT,
    };

    internal enum eScreenOrientation
    {
        /// <summary>
        /// The value times 90 gives the named angle, for example SCREEN_DEG_270 is 3.
        /// </summary>
        SCREEN_DEG_0,
        SCREEN_DEG_90,
        SCREEN_DEG_180,
        SCREEN_DEG_270,
    };

    internal enum eLeaderboards
    {
        LEADERBOARD_PERFECT_TIME,
        LEADERBOARD_BONUS_PERFECT,
        LEADERBOARD_CHALLENGE_PERFECT,
        LEADERBOARD_SURVIVAL_1,
        LEADERBOARD_SURVIVAL_2,
        LEADERBOARD_SURVIVAL_3,
        LEADERBOARD_SURVIVAL_4,
        LEADERBOARD_SURVIVAL_5,
        LEADERBOARD_BONUS_SCORE,
    };

    internal enum eJointType
    {
        JOINT_TYPE_INVALID,
        JOINT_TYPE_DINO,
        JOINT_TYPE_GUN,
        JOINT_TYPE_GRIND,
    };

    internal enum eSoundChannel
    {
	    /// <summary>
	    /// The numbers run 0 to 22. The level effect slots are 3 to 7 inclusive and the explosion
	    /// slots are 8 to 11. The ambient slots AMB_1 to AMB_9 are 14 to 22.
	    /// </summary>
	    CHANNEL_STORM_JUMP,
	    CHANNEL_SUGAR,
	    CHANNEL_STORM_EFFECT,
	    CHANNEL_LEVEL_EFFECT_START,
	    CHANNEL_LEVEL_EFFECT_END = CHANNEL_LEVEL_EFFECT_START + 4,
	    CHANNEL_LEVEL_EXPLODE_START,
	    CHANNEL_LEVEL_EXPLODE_END = CHANNEL_LEVEL_EXPLODE_START + 3,
	    CHANNEL_LEVEL_KEY,
	    CHANNEL_ROPE,
	    CHANNEL_AMB_1,
	    CHANNEL_AMB_2,
	    CHANNEL_AMB_3,
	    CHANNEL_AMB_4,
	    CHANNEL_AMB_5,
	    CHANNEL_AMB_6,
	    CHANNEL_AMB_7,
	    CHANNEL_AMB_8,
	    CHANNEL_AMB_9,

	    /// <summary>
	    /// Equals 23, one past CHANNEL_AMB_9.
	    /// </summary>
	    NUM_CHANNELS
    };

    internal enum eSpawnType
    {
	    /// <summary>
	    /// Values run from SPAWN_INVALID at 0 to SPAWN_DYNAMITE_BOX at 34.
	    /// </summary>
	    SPAWN_INVALID,
	    SPAWN_BARREL,
	    SPAWN_RAINDROP,
	    SPAWN_ROPE,
	    SPAWN_BEANBAG,
	    SPAWN_SPARK,
	    SPAWN_SPRING,
	    SPAWN_HEAVY,
	    SPAWN_LAVA,
	    SPAWN_GREEN,
	    SPAWN_BLUE,
	    SPAWN_RED,
	    SPAWN_PURPLE,
	    SPAWN_RAIN,
	    SPAWN_BOAT,
	    SPAWN_WATERCLOUD,
	    SPAWN_HEART,
	    SPAWN_ROCK,
	    SPAWN_BARREL_UP,
	    SPAWN_BOAT_ENGINE,
	    SPAWN_LARGE_FAN,
	    SPAWN_LARGE_ENGINE,
	    SPAWN_DRILL,
	    SPAWN_SAW,
	    SPAWN_LAVA2,
	    SPAWN_FIRE_CLOUD,
	    SPAWN_PLATFORM,
	    SPAWN_WHEEL,
	    SPAWN_HEAVY_METAL,
	    SPAWN_HEAVY_WOOD,
	    SPAWN_SHARK,
	    SPAWN_OIL,
	    SPAWN_ROCK_MOVE,
	    SPAWN_DYNAMITE_SPARK,
	    SPAWN_DYNAMITE_BOX,
    };

    internal enum eMoverType
    {
	    /// <summary>
	    /// Values 0 to 4, with MOVER_SINGLE as the default 0.
	    /// </summary>
	    MOVER_SINGLE,
	    MOVER_BOUNCE,
	    MOVER_RESTART,
	    MOVER_KEY,
	    MOVER_DESTROYED,
    };

}
