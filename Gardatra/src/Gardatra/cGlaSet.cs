/*
 * Reads a binary animation-scene file into memory: templates with typed property definitions, enum
 * name lists, and scenes made of visible and control elements whose values are stored as keyframe
 * tracks. The public load overloads open the file and hand the stream to loadInternal, which reads
 * the header, the template block and then each scene's elements field by field in file order, with
 * version checks deciding which fields are present. Scene-to-scene and zone-to-element references
 * are only recorded as patches while reading, in two static lists, and are resolved once every
 * kept scene exists. The static loadVersion is set from the header at the start of each read, and
 * every version check in the element readers uses it. loadSceneNames and the filtered load
 * overload walk only the scene directory, seeking over each scene body by its stored byte length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
  /// <summary>
  /// Owns the scenes, templates and enum sets produced by one load; the constructor is only called
  /// inside loadInternal, so instances come from the static load methods.
  /// </summary>
  internal class cGlaSet : cResource
  {
    /// <summary>
    /// Scenes in the order they were kept during loading; getScene indexes into this list and
    /// findScene searches it.
    /// </summary>
    private List<cGlaScene> vScenes;
    /// <summary>
    /// Slot 0 is an unnamed template added before any are read, so this list holds one more entry
    /// than the file's template count.
    /// </summary>
    private List<cGlaTemplate> vTemplates;
    /// <summary>
    /// One entry per enum-typed property definition met in the template block, in file order.
    /// </summary>
    private List<cGlaEnumSet> vEnumSets;
    /// <summary>
    /// Pending scene references, shared by every load call; filled while elements are read and
    /// emptied at the end of loadInternal.
    /// </summary>
    private static List<cGlaSet.sSceneRefPatch> scene_ref_patches = new List<cGlaSet.sSceneRefPatch>();
    /// <summary>
    /// Pending element references from zone out-events, resolved within each zone's own scene after
    /// all scenes are read.
    /// </summary>
    private static List<cGlaSet.sElementRefPatch> element_ref_patches = new List<cGlaSet.sElementRefPatch>();
    /// <summary>
    /// Format version of the file currently being read; every version-gated branch in loadInternal
    /// tests this static value.
    /// </summary>
    private static int loadVersion;

    /// <summary>
    /// Each key is an Int32 frame followed by a one-byte bool, after a UInt16 key count, so a track
    /// holds at most 65535 keys.
    /// </summary>
    private static cGlaTrackBool loadBoolTrack(cResourceFile rf)
    {
      cGlaTrackBool glaTrackBool = new cGlaTrackBool();
      int numKeys = (int) rf.ReadUInt16();
      // All keys are created first and then filled by index in a second pass; a count of zero
      // returns an empty track.
      for (int index = 0; index < numKeys; ++index)
        glaTrackBool.vKeys.Add(new cGlaKey<bool>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackBool.vKeys[index].frame = rf.ReadInt32();
        glaTrackBool.vKeys[index].value = rf.ReadBoolean();
      }
      return glaTrackBool;
    }

    /// <summary>
    /// Same layout as the bool track but with a 4-byte float value per key, so each key takes 8
    /// bytes.
    /// </summary>
    private static cGlaTrackFloat loadFloatTrack(cResourceFile rf)
    {
      cGlaTrackFloat glaTrackFloat = new cGlaTrackFloat();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackFloat.vKeys.Add(new cGlaKey<float>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackFloat.vKeys[index].frame = rf.ReadInt32();
        glaTrackFloat.vKeys[index].value = rf.ReadSingle();
      }
      return glaTrackFloat;
    }

    /// <summary>
    /// Reads a float track but stores each value negated, e.g. a stored 90 becomes -90; only the
    /// sprite readers use it, while other element types read rotation with loadFloatTrack.
    /// </summary>
    private static cGlaTrackFloat loadRotationTrack(cResourceFile rf)
    {
      cGlaTrackFloat glaTrackFloat = new cGlaTrackFloat();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackFloat.vKeys.Add(new cGlaKey<float>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackFloat.vKeys[index].frame = rf.ReadInt32();
        glaTrackFloat.vKeys[index].value = -rf.ReadSingle();
      }
      return glaTrackFloat;
    }

    /// <summary>
    /// Each key is a frame followed by two floats, read into a freshly created cVec2f as x then y.
    /// </summary>
    private static cGlaTrackVec2f loadVec2fTrack(cResourceFile rf)
    {
      cGlaTrackVec2f glaTrackVec2f = new cGlaTrackVec2f();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackVec2f.vKeys.Add(new cGlaKey<cVec2f>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackVec2f.vKeys[index].frame = rf.ReadInt32();
        glaTrackVec2f.vKeys[index].value = new cVec2f();
        glaTrackVec2f.vKeys[index].value.x = rf.ReadSingle();
        glaTrackVec2f.vKeys[index].value.y = rf.ReadSingle();
      }
      return glaTrackVec2f;
    }

    /// <summary>
    /// Each key's colour comes from one UInt32 assigned to the XNA Color's PackedValue, which holds
    /// all four channels.
    /// </summary>
    private static cGlaTrackRGBA loadColorTrack(cResourceFile rf)
    {
      cGlaTrackRGBA glaTrackRgba = new cGlaTrackRGBA();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackRgba.vKeys.Add(new cGlaKey<Color>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackRgba.vKeys[index].frame = rf.ReadInt32();
        glaTrackRgba.vKeys[index].value.PackedValue = rf.ReadUInt32();
      }
      return glaTrackRgba;
    }

    /// <summary>
    /// Each key stores a sprite file name relative to the resource file's folder; the folder from
    /// GetDirectoryName plus "/" plus the stored name is passed to cResourceSet.LoadSprite with the
    /// caller's groupID.
    /// </summary>
    private static cGlaTrackSprite loadSpriteTrack(cResourceFile rf, int groupID)
    {
      cGlaTrackSprite glaTrackSprite = new cGlaTrackSprite();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackSprite.vKeys.Add(new cGlaKey<cSprite>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackSprite.vKeys[index].frame = rf.ReadInt32();
        string fileName = Stream.readString8(rf);
        string directory = Path.GetDirectoryName(rf.getFilename()) + "/";
        glaTrackSprite.vKeys[index].value = cResourceSet.LoadSprite(directory + fileName, groupID);
      }
      return glaTrackSprite;
    }

    /// <summary>
    /// Like the sprite track, but each name is resolved beside the resource file and loaded through
    /// cResourceSet.LoadTexture, which takes no group.
    /// </summary>
    private static cGlaTrackTexture loadTextureTrack(cResourceFile rf)
    {
      cGlaTrackTexture glaTrackTexture = new cGlaTrackTexture();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackTexture.vKeys.Add(new cGlaKey<Texture2D>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackTexture.vKeys[index].frame = rf.ReadInt32();
        string fileName = Stream.readString8(rf);
        string directory = Path.GetDirectoryName(rf.getFilename()) + "/";
        glaTrackTexture.vKeys[index].value = cResourceSet.LoadTexture(directory + fileName);
      }
      return glaTrackTexture;
    }

    /// <summary>
    /// Scenes referenced here may not be read yet, so each key keeps a null value and a patch
    /// holding the stored scene name and the key object is queued for loadInternal to fill in
    /// later.
    /// </summary>
    private static cGlaTrackSceneRef loadSceneRefTrack(cResourceFile rf, int groupID)
    {
      cGlaTrackSceneRef glaTrackSceneRef = new cGlaTrackSceneRef();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackSceneRef.vKeys.Add(new cGlaKey<cGlaScene>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackSceneRef.vKeys[index].frame = rf.ReadInt32();
        string name = Stream.readString8(rf);
        glaTrackSceneRef.vKeys[index].value = (cGlaScene) null;
        // The patch holds the same key object that sits in the track, so setScene later writes
        // straight into this track.
        cGlaSet.scene_ref_patches.Add(new cGlaSet.sSceneRefPatch(name, glaTrackSceneRef.vKeys[index]));
      }
      return glaTrackSceneRef;
    }

    /// <summary>
    /// Consumes each key's frame and file name so the stream stays aligned for the next field; the
    /// keys come back with only their frames set.
    /// </summary>
    private static cGlaTrackModel loadModelTrack(cResourceFile rf)
    {
      cGlaTrackModel glaTrackModel = new cGlaTrackModel();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackModel.vKeys.Add(new cGlaKey<cMultiMesh>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackModel.vKeys[index].frame = rf.ReadInt32();
        string fileName = Stream.readString8(rf);
        string directoryName = Path.GetDirectoryName(((FileStream) rf.BaseStream).Name);
        string modelName = Path.GetFileNameWithoutExtension(fileName) + ".cobimodel2";
      }
      return glaTrackModel;
    }

    /// <summary>
    /// Reads the same per-key layout as the model track: frame then file name, keeping the stream
    /// in step.
    /// </summary>
    private static cGlaTrackCobiScene loadCobiSceneTrack(cResourceFile rf)
    {
      cGlaTrackCobiScene glaTrackCobiScene = new cGlaTrackCobiScene();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackCobiScene.vKeys.Add(new cGlaKey<cCobiScene>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackCobiScene.vKeys[index].frame = rf.ReadInt32();
        string fileName = Stream.readString8(rf);
        string directoryName = Path.GetDirectoryName(((FileStream) rf.BaseStream).Name);
        string sceneName = Path.GetFileNameWithoutExtension(fileName) + ".cobiscene2";
      }
      return glaTrackCobiScene;
    }

    /// <summary>
    /// Skips a float track without building it: each key is an Int32 frame plus a float, so 3 keys
    /// move the stream forward 24 bytes.
    /// </summary>
    private static void skipFloatTrack(cResourceFile rf)
    {
      int numKeys = (int) rf.ReadUInt16();
      rf.BaseStream.Seek((long) (numKeys * 8), SeekOrigin.Current);
    }

    /// <summary>
    /// Reads one float per key and copies it into both x and y, so a stored 1.5 becomes (1.5, 1.5);
    /// used for version-1 marker scales.
    /// </summary>
    private static cGlaTrackVec2f loadFloatTrackIntoVec2(cResourceFile rf)
    {
      cGlaTrackVec2f glaTrackVec2f = new cGlaTrackVec2f();
      int numKeys = (int) rf.ReadUInt16();
      for (int index = 0; index < numKeys; ++index)
        glaTrackVec2f.vKeys.Add(new cGlaKey<cVec2f>());
      for (int index = 0; index < numKeys; ++index)
      {
        glaTrackVec2f.vKeys[index].frame = rf.ReadInt32();
        glaTrackVec2f.vKeys[index].value.x = rf.ReadSingle();
        glaTrackVec2f.vKeys[index].value.y = glaTrackVec2f.vKeys[index].value.x;
      }
      return glaTrackVec2f;
    }

    /// <summary>
    /// A property is its name, a one-byte type, then a value whose encoding depends on the type;
    /// reference types keep only the target's name together with the owning scene.
    /// </summary>
    private static cGlaProp loadProp(cGlaScene pScene, cResourceFile rf)
    {
      string name = Stream.readString8(rf);
      ePropType propType = (ePropType) rf.ReadByte();
      switch (propType)
      {
        case ePropType.PROP_TYPE_INT:
          return (cGlaProp) new cGlaPropInt(name, rf.ReadInt32());
        case ePropType.PROP_TYPE_FLOAT:
          return (cGlaProp) new cGlaPropFloat(name, rf.ReadSingle());
        case ePropType.PROP_TYPE_REF_ELEMENT:
          return (cGlaProp) new cGlaPropRefElement(pScene, name, Stream.readString8(rf));
        case ePropType.PROP_TYPE_REF_SCENE:
          return (cGlaProp) new cGlaPropRefScene(pScene, name, Stream.readString8(rf));
        case ePropType.PROP_TYPE_REF_TEMPLATE:
          return (cGlaProp) new cGlaPropRefTemplate(pScene, name, Stream.readString8(rf));
        case ePropType.PROP_TYPE_STRING:
          return (cGlaProp) new cGlaPropString(name, Stream.readString8(rf));
        case ePropType.PROP_TYPE_BOOL:
          return (cGlaProp) new cGlaPropBool(name, rf.ReadBoolean());
        case ePropType.PROP_TYPE_ENUM:
          return (cGlaProp) new cGlaPropEnum(name, rf.ReadInt32());
        // For an unrecognised type byte nothing more is read and null is returned to the caller,
        // which passes it on to addProp.
        default:
          return (cGlaProp) null;
      }
    }

    /// <summary>
    /// Sets the scene's back-reference to this set before adding it, so the scene knows its set
    /// from the moment it is listed.
    /// </summary>
    private void addScene(cGlaScene pScene)
    {
      pScene.pDatabase = this;
      this.vScenes.Add(pScene);
    }

    /// <summary>
    /// Parses a whole file from its start: header, templates, then scenes; toLoad names the scenes
    /// to keep, and an empty list keeps every scene.
    /// </summary>
    private static cGlaSet loadInternal(cResourceFile rf, List<string> toLoad, int groupID)
    {
      cGlaSet set = new cGlaSet();
      // Header is a UInt16 version, a UInt16 that is read and discarded, and a UInt32
      // template-block size that is also discarded here because the templates are parsed rather
      // than skipped.
      cGlaSet.loadVersion = (int) rf.ReadUInt16();
      rf.ReadUInt16();
      rf.ReadUInt32();
      int numTemplates = (int) rf.ReadUInt16();
      set.vTemplates = new List<cGlaTemplate>(numTemplates);
      set.vEnumSets = new List<cGlaEnumSet>();
      // This unnamed template occupies index 0, so the file's templates start at index 1.
      set.vTemplates.Add(new cGlaTemplate());
      for (int templateIndex = 0; templateIndex < numTemplates; ++templateIndex)
      {
        cGlaTemplate template = new cGlaTemplate();
        set.vTemplates.Add(template);
        template.name = Stream.readString8(rf);
        int numTypes = (int) rf.ReadUInt16();
        for (int typeIndex = 0; typeIndex < numTypes; ++typeIndex)
        {
          ePropType propType = (ePropType) rf.ReadByte();
          string name = Stream.readString8(rf);
          // Property definitions are keyed by name, so a repeated name within one template keeps
          // the later type.
          template.vTypes[name] = new cPropInfo(propType);
          // An enum definition is followed by its name list; each such list becomes a new entry in
          // vEnumSets regardless of which template it belongs to.
          if (propType == ePropType.PROP_TYPE_ENUM)
          {
            cGlaEnumSet enumSet = new cGlaEnumSet();
            set.vEnumSets.Add(enumSet);
            // The enum name count is a signed Int32, unlike the UInt16 counts used elsewhere; zero
            // or negative yields an empty set.
            int numNames = rf.ReadInt32();
            for (int nameIndex = 0; nameIndex < numNames; ++nameIndex)
              enumSet.names.Add(Stream.readString8(rf));
          }
        }
      }
      int numScenes = (int) rf.ReadUInt16();
      set.vScenes = new List<cGlaScene>(numScenes);
      for (int sceneIndex = 0; sceneIndex < numScenes; ++sceneIndex)
      {
        // The UInt32 scene length is added to the position just after it, giving the absolute
        // start of the next scene: a length of 50 read at offset 100 leaves the position at 104,
        // so nextScene is 154.
        uint nextScene = rf.ReadUInt32() + (uint) rf.BaseStream.Position;
        string sceneName = Stream.readString8(rf);
        // Scenes not requested are skipped whole by seeking to nextScene; kept scenes are parsed
        // field by field and end exactly where the next begins.
        if (toLoad.Count == 0 || toLoad.Contains(sceneName))
        {
          cGlaScene pScene = new cGlaScene();
          set.addScene(pScene);
          pScene.name = sceneName;
          // Dependency names are read only to advance the stream; the filtered load overload
          // already added them to toLoad.
          int numDependencies = (int) rf.ReadUInt16();
          for (int dependencyIndex = 0; dependencyIndex < numDependencies; ++dependencyIndex)
            Stream.readString8(rf);
          // Scene size, frame rate and background colour exist only from version 3; older files
          // leave whatever defaults cGlaScene has.
          if (cGlaSet.loadVersion >= 3)
          {
            pScene.size.x = rf.ReadSingle();
            pScene.size.y = rf.ReadSingle();
            pScene.fps = rf.ReadSingle();
            pScene.background.PackedValue = rf.ReadUInt32();
          }
          // The template is found by name among loaded templates, and findTemplate gives null if
          // none matches.
          pScene.pTemplate = set.findTemplate(Stream.readString8(rf));
          pScene.numFrames = rf.ReadInt16();
          int numProps = (int) rf.ReadUInt16();
          for (int propIndex = 0; propIndex < numProps; ++propIndex)
            pScene.addProp(cGlaSet.loadProp(pScene, rf));
          // Element count is read as a signed Int16, so a value above 32767 turns negative and the
          // loop reads no elements.
          int numElements = (int) rf.ReadInt16();
          for (int elementIndex = 0; elementIndex < numElements; ++elementIndex)
          {
            // Each element starts with a one-byte type; every case reads its fields in a fixed
            // order, and any change to that order misreads everything after it in the file.
            eGlaElement elementType = (eGlaElement) rf.ReadByte();
            switch (elementType)
            {
              case eGlaElement.ELEMENT_SPRITE:
                cGlaElementSprite spriteElement = new cGlaElementSprite();
                // The three plain sprite variants read here store spriteType 1, 2 and 3
                // respectively.
                spriteElement.spriteType = 1;
                pScene.addVisibleElement((cGlaElement) spriteElement);
                spriteElement.name = Stream.readString8(rf);
                if (cGlaSet.loadVersion >= 5)
                {
                  spriteElement.blendMode = rf.ReadInt32();
                  spriteElement.layer = rf.ReadInt32();
                }
                spriteElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  spriteElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                spriteElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                // Version-1 files carry an extra float track after position, which is skipped so
                // the rotation read starts at the right byte.
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                spriteElement.trkRotation = cGlaSet.loadRotationTrack(rf);
                spriteElement.trkScale = cGlaSet.loadVec2fTrack(rf);
                spriteElement.trkPivot = cGlaSet.loadVec2fTrack(rf);
                spriteElement.trkColor = cGlaSet.loadColorTrack(rf);
                spriteElement.trkSprite = cGlaSet.loadSpriteTrack(rf, groupID);
                continue;
              // Position-only sprite: no rotation, scale or pivot tracks are stored for it, only
              // active, optional depth, position, colour and sprite.
              case eGlaElement.ELEMENT_SPRITE_POS:
                cGlaElementSprite posSpriteElement = new cGlaElementSprite();
                posSpriteElement.spriteType = 2;
                pScene.addVisibleElement((cGlaElement) posSpriteElement);
                posSpriteElement.name = Stream.readString8(rf);
                if (cGlaSet.loadVersion >= 5)
                {
                  posSpriteElement.blendMode = rf.ReadInt32();
                  posSpriteElement.layer = rf.ReadInt32();
                }
                posSpriteElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  posSpriteElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                posSpriteElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                posSpriteElement.trkColor = cGlaSet.loadColorTrack(rf);
                posSpriteElement.trkSprite = cGlaSet.loadSpriteTrack(rf, groupID);
                continue;
              // A static sprite stores single values instead of tracks; each is pushed as a key at
              // frame 0 onto tracks the element already holds.
              case eGlaElement.ELEMENT_SPRITE_STATIC:
                cGlaElementSprite staticSpriteElement = new cGlaElementSprite();
                staticSpriteElement.spriteType = 3;
                pScene.addVisibleElement((cGlaElement) staticSpriteElement);
                staticSpriteElement.name = Stream.readString8(rf);
                if (cGlaSet.loadVersion >= 5)
                {
                  staticSpriteElement.blendMode = rf.ReadInt32();
                  staticSpriteElement.layer = rf.ReadInt32();
                  staticSpriteElement.trkDepth.push_back(0, rf.ReadSingle());
                }
                staticSpriteElement.trkPosition.push_back(0, new cVec2f(rf.ReadSingle(), rf.ReadSingle()));
                // Rotation is negated here as in loadRotationTrack, so static and animated sprites
                // use the same sign.
                staticSpriteElement.trkRotation.push_back(0, -rf.ReadSingle());
                staticSpriteElement.trkScale.push_back(0, new cVec2f(rf.ReadSingle(), rf.ReadSingle()));
                staticSpriteElement.trkPivot.push_back(0, new cVec2f(rf.ReadSingle(), rf.ReadSingle()));
                Color color = new Color();
                color.PackedValue = rf.ReadUInt32();
                staticSpriteElement.trkColor.push_back(0, color);
                // The sprite file name comes after the colour and is loaded from the resource
                // file's folder with the caller's groupID.
                string spriteDirectory = Path.GetDirectoryName(rf.getFilename()) + "/";
                string spriteFileName = Stream.readString8(rf);
                cSprite sprite = cResourceSet.LoadSprite(spriteDirectory + spriteFileName, groupID);
                staticSpriteElement.trkSprite.push_back(0, sprite);
                // No active flag is stored for static sprites, so they get a single true key at
                // frame 0.
                staticSpriteElement.trkActive.push_back(0, true);
                continue;
              // A path element stores loop and smooth flags before its tracks, then a UInt16 count
              // of control points.
              case eGlaElement.ELEMENT_PATH:
                cGlaElementPath pathElement = new cGlaElementPath();
                pScene.addControlElement((cGlaElement) pathElement);
                pathElement.name = Stream.readString8(rf);
                pathElement.bLooping = rf.ReadBoolean();
                pathElement.bSmooth = rf.ReadBoolean();
                pathElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  pathElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                pathElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                int numPathPoints = (int) rf.ReadUInt16();
                pathElement.vPoints = new List<cVec2f>(numPathPoints);
                for (int pointIndex = 0; pointIndex < numPathPoints; ++pointIndex)
                {
                  pathElement.vPoints.Add(new cVec2f());
                  cVec2f point = pathElement.vPoints[pointIndex];
                  point.x = rf.ReadSingle();
                  point.y = rf.ReadSingle();
                  pathElement.vPoints[pointIndex] = point;
                }
                // Spline nodes are the stored points shifted by getPos(0); if that returns (100,
                // 200), a stored point (10, 5) becomes the node (110, 205). This runs after
                // trkPosition has been read.
                for (int pointIndex = 0; pointIndex < pathElement.vPoints.Count<cVec2f>(); ++pointIndex)
                  pathElement.rns.AddNode(pathElement.vPoints[pointIndex] + pathElement.getPos(0));
                // The spline is built once here, using the looping flag read earlier.
                pathElement.rns.BuildSpline(pathElement.bLooping);
                continue;
              case eGlaElement.ELEMENT_RECTANGLE:
                cGlaElementRectangle rectangleElement = new cGlaElementRectangle();
                pScene.addControlElement((cGlaElement) rectangleElement);
                rectangleElement.name = Stream.readString8(rf);
                rectangleElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  rectangleElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                rectangleElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                // Rectangle rotation is read with loadFloatTrack, so unlike sprite rotation it
                // keeps its stored sign.
                rectangleElement.trkRotation = cGlaSet.loadFloatTrack(rf);
                rectangleElement.trkScale = cGlaSet.loadVec2fTrack(rf);
                continue;
              // Game objects store their tracks before the name, then a template name and their
              // own property list.
              case eGlaElement.ELEMENT_GAME_OBJ:
                cGlaElementGameObj gameObjElement = new cGlaElementGameObj();
                pScene.addControlElement((cGlaElement) gameObjElement);
                gameObjElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  gameObjElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                gameObjElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                gameObjElement.trkRotation = cGlaSet.loadFloatTrack(rf);
                // Before version 3 no scale track is stored, so one key at frame 0 with scale (1,
                // 1) is created instead.
                if (cGlaSet.loadVersion >= 3)
                {
                  gameObjElement.trkScale = cGlaSet.loadVec2fTrack(rf);
                }
                else
                {
                  gameObjElement.trkScale = new cGlaTrackVec2f();
                  gameObjElement.trkScale.vKeys.Capacity = 1;
                  gameObjElement.trkScale.vKeys.Add(new cGlaKey<cVec2f>());
                  gameObjElement.trkScale.vKeys[0].frame = 0;
                  gameObjElement.trkScale.vKeys[0].value = new cVec2f(1f, 1f);
                }
                gameObjElement.name = Stream.readString8(rf);
                gameObjElement.pTemplate = set.findTemplate(Stream.readString8(rf));
                int numGameObjProps = (int) rf.ReadUInt16();
                for (int propIndex = 0; propIndex < numGameObjProps; ++propIndex)
                  gameObjElement.addProp(cGlaSet.loadProp(pScene, rf));
                continue;
              case eGlaElement.ELEMENT_POLY:
                cGlaElementPoly polyElement = new cGlaElementPoly();
                pScene.addControlElement((cGlaElement) polyElement);
                polyElement.name = Stream.readString8(rf);
                polyElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  polyElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                polyElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                int numPolyPoints = (int) rf.ReadUInt16();
                polyElement.vPoints = new List<cVec2f>(numPolyPoints);
                for (int pointIndex = 0; pointIndex < numPolyPoints; ++pointIndex)
                  polyElement.vPoints.Add(new cVec2f(rf.ReadSingle(), rf.ReadSingle()));
                continue;
              case eGlaElement.ELEMENT_MARKER:
                cGlaElementMarker markerElement = new cGlaElementMarker();
                pScene.addControlElement((cGlaElement) markerElement);
                markerElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  markerElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                markerElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                markerElement.trkRotation = cGlaSet.loadFloatTrack(rf);
                // Version-1 markers stored scale as a single float track, expanded to equal x and
                // y; later versions store two floats per key.
                if (cGlaSet.loadVersion == 1)
                  markerElement.trkScale = cGlaSet.loadFloatTrackIntoVec2(rf);
                else
                  markerElement.trkScale = cGlaSet.loadVec2fTrack(rf);
                markerElement.name = Stream.readString8(rf);
                // Marker template and properties exist only from version 5; older markers keep no
                // template or props here.
                if (cGlaSet.loadVersion >= 5)
                {
                  markerElement.pTemplate = set.findTemplate(Stream.readString8(rf));
                  int numMarkerProps = (int) rf.ReadUInt16();
                  for (int propIndex = 0; propIndex < numMarkerProps; ++propIndex)
                    markerElement.addProp(cGlaSet.loadProp(pScene, rf));
                }
                continue;
              // Clip sprite leaves spriteType as constructed and adds two extra vec2 tracks after
              // the sprite track; bClipping marks it as clipped.
              case eGlaElement.ELEMENT_SPRITE_CLIP:
                cGlaElementSprite clipSpriteElement = new cGlaElementSprite();
                pScene.addVisibleElement((cGlaElement) clipSpriteElement);
                clipSpriteElement.name = Stream.readString8(rf);
                if (cGlaSet.loadVersion >= 5)
                {
                  clipSpriteElement.blendMode = rf.ReadInt32();
                  clipSpriteElement.layer = rf.ReadInt32();
                }
                clipSpriteElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  clipSpriteElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                clipSpriteElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                clipSpriteElement.trkRotation = cGlaSet.loadRotationTrack(rf);
                clipSpriteElement.trkScale = cGlaSet.loadVec2fTrack(rf);
                clipSpriteElement.trkPivot = cGlaSet.loadVec2fTrack(rf);
                clipSpriteElement.trkColor = cGlaSet.loadColorTrack(rf);
                clipSpriteElement.trkSprite = cGlaSet.loadSpriteTrack(rf, groupID);
                clipSpriteElement.trkClipX = cGlaSet.loadVec2fTrack(rf);
                clipSpriteElement.trkClipY = cGlaSet.loadVec2fTrack(rf);
                clipSpriteElement.bClipping = true;
                continue;
              // Text boxes store their name and text before any tracks; version 6 adds an outline
              // flag, an anchor code and a colour track ahead of the active track.
              case eGlaElement.ELEMENT_TEXT_BOX:
                cGlaElementTextBox textBoxElement = new cGlaElementTextBox();
                pScene.addControlElement((cGlaElement) textBoxElement);
                textBoxElement.name = Stream.readString8(rf);
                textBoxElement.text = Stream.readString8(rf);
                if (cGlaSet.loadVersion >= 6)
                {
                  textBoxElement.bOutline = rf.ReadBoolean();
                  // Stored anchor codes 0, 1 and 2 keep their value while 3 maps to 16 and 4 to
                  // 32; any other code leaves anchor as the element was constructed.
                  switch (rf.ReadInt32())
                  {
                    case 0:
                      textBoxElement.anchor = 0;
                      break;
                    case 1:
                      textBoxElement.anchor = 1;
                      break;
                    case 2:
                      textBoxElement.anchor = 2;
                      break;
                    case 3:
                      textBoxElement.anchor = 16;
                      break;
                    case 4:
                      textBoxElement.anchor = 32;
                      break;
                  }
                  textBoxElement.trkColor = cGlaSet.loadColorTrack(rf);
                }
                textBoxElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  textBoxElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                textBoxElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                textBoxElement.trkRotation = cGlaSet.loadFloatTrack(rf);
                textBoxElement.trkScale = cGlaSet.loadVec2fTrack(rf);
                continue;
              // A nested-scene element; version 6 adds a start frame, and its scene-reference
              // track queues patches that are resolved after all scenes are read.
              case eGlaElement.ELEMENT_SCENE:
                cGlaElementScene sceneElement = new cGlaElementScene();
                pScene.addVisibleElement((cGlaElement) sceneElement);
                sceneElement.name = Stream.readString8(rf);
                if (cGlaSet.loadVersion >= 6)
                  sceneElement.startFrame = rf.ReadInt32();
                sceneElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  sceneElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                sceneElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion == 1)
                  cGlaSet.skipFloatTrack(rf);
                sceneElement.trkRotation = cGlaSet.loadFloatTrack(rf);
                sceneElement.trkScale = cGlaSet.loadVec2fTrack(rf);
                sceneElement.trkPivot = cGlaSet.loadVec2fTrack(rf);
                sceneElement.trkSceneRef = cGlaSet.loadSceneRefTrack(rf, groupID);
                // Colour is stored only from version 9; older files get a single white key at
                // frame 0 so the element always has a colour track.
                if (cGlaSet.loadVersion >= 9)
                {
                  sceneElement.trkColor = cGlaSet.loadColorTrack(rf);
                  continue;
                }
                sceneElement.trkColor = new cGlaTrackRGBA();
                sceneElement.trkColor.vKeys.Add(new cGlaKey<Color>(0, Color.White));
                continue;
              // Event, multi-sprite and group elements are not read by this loader; reaching one
              // throws, which the load(path, groupID) overload turns into a null result.
              case eGlaElement.ELEMENT_EVENT:
                throw new Exception();
              case eGlaElement.ELEMENT_MULTI_SPRITE:
                throw new Exception();
              // The surface file name follows the element name and is resolved beside the resource
              // file through cResourceSet.LoadSurface.
              case eGlaElement.ELEMENT_SURFACE:
                cGlaElementSurface surfaceElement = new cGlaElementSurface();
                pScene.addControlElement((cGlaElement) surfaceElement);
                surfaceElement.name = Stream.readString8(rf);
                string surfaceDirectory = Path.GetDirectoryName(rf.getFilename()) + "/";
                string surfaceFileName = Stream.readString8(rf);
                surfaceElement.pSurface = cResourceSet.LoadSurface(surfaceDirectory + surfaceFileName);
                surfaceElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  surfaceElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                // In this reader the surface layout has no version-1 float track between position
                // and rotation.
                surfaceElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                surfaceElement.trkRotation = cGlaSet.loadFloatTrack(rf);
                surfaceElement.trkScale = cGlaSet.loadVec2fTrack(rf);
                surfaceElement.trkPivot = cGlaSet.loadVec2fTrack(rf);
                surfaceElement.trkColor = cGlaSet.loadColorTrack(rf);
                continue;
              // Zones store active and depth only from version 5, then position, a UInt16 point
              // count, a trigger code as Int32 and an Int32 count of outgoing events.
              case eGlaElement.ELEMENT_ZONE:
                cGlaElementZone zoneElement = new cGlaElementZone();
                pScene.addControlElement((cGlaElement) zoneElement);
                zoneElement.name = Stream.readString8(rf);
                if (cGlaSet.loadVersion >= 5)
                {
                  zoneElement.trkActive = cGlaSet.loadBoolTrack(rf);
                  zoneElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                }
                zoneElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                int numZonePoints = (int) rf.ReadUInt16();
                zoneElement.vPoints = new List<cVec2f>(numZonePoints);
                for (int pointIndex = 0; pointIndex < numZonePoints; ++pointIndex)
                  zoneElement.vPoints.Add(new cVec2f(rf.ReadSingle(), rf.ReadSingle()));
                zoneElement.triggerEvent = (eZoneTrigger) rf.ReadInt32();
                int numEvents = rf.ReadInt32();
                zoneElement.outEvents = new List<cElementAndMsg>(numEvents);
                for (int eventIndex = 0; eventIndex < numEvents; ++eventIndex)
                {
                  string elementName = Stream.readString8(rf);
                  zoneElement.outEvents.Add(new cElementAndMsg());
                  zoneElement.outEvents[eventIndex].message = rf.ReadInt32();
                  // Each event's target is known only by name here; the patch is tied to the event
                  // object so resolution can write the found element into its pElement.
                  cGlaSet.sElementRefPatch eventPatch = new cGlaSet.sElementRefPatch(elementName, zoneElement.outEvents[eventIndex].pElement, pScene);
                  eventPatch.pEvent = zoneElement.outEvents[eventIndex];
                  cGlaSet.element_ref_patches.Add(eventPatch);
                }
                if (cGlaSet.loadVersion >= 5)
                {
                  zoneElement.pTemplate = set.findTemplate(Stream.readString8(rf));
                  int numZoneProps = (int) rf.ReadUInt16();
                  for (int propIndex = 0; propIndex < numZoneProps; ++propIndex)
                    zoneElement.addProp(cGlaSet.loadProp(pScene, rf));
                }
                continue;
              case eGlaElement.ELEMENT_GROUP:
                throw new Exception();
              // Textured polygons read blendMode in every version, a colour track only from
              // version 10, then texture, texture scale, offset and rotation tracks, then the
              // point list.
              case eGlaElement.ELEMENT_POLY_TEXTURED:
                cGlaElementPolyTextured texturedPolyElement = new cGlaElementPolyTextured();
                pScene.addVisibleElement((cGlaElement) texturedPolyElement);
                texturedPolyElement.name = Stream.readString8(rf);
                texturedPolyElement.blendMode = rf.ReadInt32();
                texturedPolyElement.trkActive = cGlaSet.loadBoolTrack(rf);
                if (cGlaSet.loadVersion >= 5)
                  texturedPolyElement.trkDepth = cGlaSet.loadFloatTrack(rf);
                texturedPolyElement.trkPosition = cGlaSet.loadVec2fTrack(rf);
                if (cGlaSet.loadVersion >= 10)
                  texturedPolyElement.trkColor = cGlaSet.loadColorTrack(rf);
                texturedPolyElement.trkTexture = cGlaSet.loadTextureTrack(rf);
                texturedPolyElement.trkTextureScale = cGlaSet.loadVec2fTrack(rf);
                texturedPolyElement.trkTextureOffset = cGlaSet.loadVec2fTrack(rf);
                texturedPolyElement.trkTextureRotation = cGlaSet.loadFloatTrack(rf);
                int numTexturedPoints = (int) rf.ReadUInt16();
                texturedPolyElement.vPoints = new List<cVec2f>(numTexturedPoints);
                for (int pointIndex = 0; pointIndex < numTexturedPoints; ++pointIndex)
                {
                  texturedPolyElement.vPoints.Add(new cVec2f());
                  cVec2f point = texturedPolyElement.vPoints[pointIndex];
                  point.x = rf.ReadSingle();
                  point.y = rf.ReadSingle();
                  texturedPolyElement.vPoints[pointIndex] = point;
                }
                continue;
              default:
                throw new Exception();
            }
          }
        }
        else
        {
          // Skipping relies on the stored scene length; an incorrect length puts the next scene's
          // header read at the wrong byte.
          rf.BaseStream.Seek((long) nextScene, SeekOrigin.Begin);
        }
      }
      // Scene names are resolved against the whole set only after every kept scene exists, so
      // forward references work; a name not loaded, e.g. filtered out by toLoad, leaves the key's
      // value null.
      foreach (cGlaSet.sSceneRefPatch sceneRefPatch in cGlaSet.scene_ref_patches)
      {
        cGlaScene scene = set.findScene(sceneRefPatch.sceneName);
        if (scene != null)
          sceneRefPatch.setScene(scene);
      }
      // Clearing the shared list keeps these patches from carrying over into the next load.
      cGlaSet.scene_ref_patches.Clear();
      // Element names are looked up only in the scene that owned the zone, and unmatched names
      // leave the event target untouched.
      foreach (cGlaSet.sElementRefPatch elementRefPatch in cGlaSet.element_ref_patches)
      {
        cGlaElement element = elementRefPatch.pScene.findElement(elementRefPatch.elementName);
        if (element != null)
          elementRefPatch.setElement(element);
      }
      cGlaSet.element_ref_patches.Clear();
      return set;
    }

    /// <summary>
    /// Loads the listed scenes plus the dependencies of the first listed scene found in the
    /// directory; scene order in the file decides which one that is.
    /// </summary>
    public static cGlaSet load(string path, List<string> sceneNames, int groupID)
    {
      List<string> toLoad = new List<string>();
      // A copy is made so dependency names appended below do not change the caller's list.
      toLoad.AddRange((IEnumerable<string>) sceneNames);
      using cResourceFile file = new cResourceFile(path);
      cGlaSet.loadVersion = (int) file.ReadUInt16();
      file.ReadUInt16();
      // The template block is skipped by its stored size, since only the scene directory is needed
      // for this pre-scan.
      uint templatesSize = file.ReadUInt32();
      file.BaseStream.Seek((long) templatesSize, SeekOrigin.Current);
      int numScenes = (int) file.ReadUInt16();
      for (int index = 0; index < numScenes; ++index)
      {
        uint nextScene = file.ReadUInt32() + (uint) file.BaseStream.Position;
        string sceneName = Stream.readString8(file);
        // Only the first matching scene contributes dependencies, and the loop stops there; no
        // match leaves toLoad as the requested names alone.
        if (sceneNames.Contains(sceneName))
        {
          int numDependencies = (int) file.ReadUInt16();
          for (int dependencyIndex = 0; dependencyIndex < numDependencies; ++dependencyIndex)
            toLoad.Add(Stream.readString8(file));
          break;
        }
        file.BaseStream.Seek((long) nextScene, SeekOrigin.Begin);
      }
      // The same stream is rewound to the start because loadInternal expects to read the header
      // itself.
      file.BaseStream.Seek(0L, SeekOrigin.Begin);
      return cGlaSet.loadInternal(file, toLoad, groupID);
    }

    /// <summary>
    /// Wraps the name in a one-element list, so that scene and its dependencies are loaded.
    /// </summary>
    public static cGlaSet load(string path, string sceneName, int groupID)
    {
      List<string> sceneNames = new List<string>();
      sceneNames.Add(sceneName);
      return cGlaSet.load(path, sceneNames, groupID);
    }

    /// <summary>
    /// Loads every scene; an empty filter list makes loadInternal keep all of them.
    /// </summary>
    public static cGlaSet load(string path, int groupID)
    {
      try
      {
        using cResourceFile rf = new cResourceFile(path);
        return cGlaSet.loadInternal(rf, new List<string>(), groupID);
      }
      catch (GameUpdateRequiredException)
      {
        // A GameUpdateRequiredException is reported to the main game object before returning null,
        // while any other exception returns null with no report.
        cMainGame.get().GameUpdateExceptionHappened();
        return (cGlaSet) null;
      }
      catch (Exception)
      {
        return (cGlaSet) null;
      }
    }

    /// <summary>
    /// Lists scene names in file order without parsing their contents; a missing file yields an
    /// empty list. It also overwrites the shared loadVersion.
    /// </summary>
    public static List<string> loadSceneNames(string path)
    {
      List<string> stringList = new List<string>();
      if (File.Exists(path.ToString()))
      {
        cResourceFile file = new cResourceFile(path);
        cGlaSet.loadVersion = (int) file.ReadUInt16();
        file.ReadUInt16();
        uint templatesSize = file.ReadUInt32();
        file.BaseStream.Seek((long) templatesSize, SeekOrigin.Current);
        int numScenes = (int) file.ReadUInt16();
        stringList.Capacity = numScenes;
        for (int index = 0; index < numScenes; ++index)
        {
          // Same length-plus-position arithmetic as in loadInternal, used here to jump straight to
          // the next scene header.
          uint nextScene = file.ReadUInt32() + (uint) file.BaseStream.Position;
          string sceneName = Stream.readString8(file);
          stringList.Add(sceneName);
          file.BaseStream.Seek((long) nextScene, SeekOrigin.Begin);
        }
        file.Dispose();
      }
      return stringList;
    }

    /// <summary>
    /// Empties and drops the three lists when the set is finalized; each slot is nulled before
    /// Clear, and then the fields themselves are set to null.
    /// </summary>
    ~cGlaSet()
    {
      if (this.vScenes != null)
      {
        for (int index = 0; index < this.vScenes.Count<cGlaScene>(); ++index)
          this.vScenes[index] = (cGlaScene) null;
        this.vScenes.Clear();
        this.vScenes = (List<cGlaScene>) null;
      }
      if (this.vTemplates != null)
      {
        for (int index = 0; index < this.vTemplates.Count<cGlaTemplate>(); ++index)
          this.vTemplates[index] = (cGlaTemplate) null;
        this.vTemplates.Clear();
        this.vTemplates = (List<cGlaTemplate>) null;
      }
      if (this.vEnumSets == null)
        return;
      for (int index = 0; index < this.vEnumSets.Count<cGlaEnumSet>(); ++index)
        this.vEnumSets[index] = (cGlaEnumSet) null;
      this.vEnumSets.Clear();
      this.vEnumSets = (List<cGlaEnumSet>) null;
    }

    /// <summary>
    /// Runs the base disposal first, then empties the three lists but keeps the list objects, so
    /// after Dispose getNumScenes returns 0 and findScene returns null.
    /// </summary>
    public override void Dispose()
    {
      base.Dispose();
      if (this.vScenes != null)
      {
        for (int index = 0; index < this.vScenes.Count<cGlaScene>(); ++index)
          this.vScenes[index] = (cGlaScene) null;
        this.vScenes.Clear();
      }
      if (this.vTemplates != null)
      {
        for (int index = 0; index < this.vTemplates.Count<cGlaTemplate>(); ++index)
          this.vTemplates[index] = (cGlaTemplate) null;
        this.vTemplates.Clear();
      }
      if (this.vEnumSets == null)
        return;
      for (int index = 0; index < this.vEnumSets.Count<cGlaEnumSet>(); ++index)
        this.vEnumSets[index] = (cGlaEnumSet) null;
      this.vEnumSets.Clear();
    }

    /// <summary>
    /// Linear search by getName in load order; with duplicate names the first scene wins, and null
    /// means no match.
    /// </summary>
    public cGlaScene findScene(string name)
    {
      foreach (cGlaScene vScene in this.vScenes)
      {
        if (vScene.getName() == name)
          return vScene;
      }
      return (cGlaScene) null;
    }

    /// <summary>
    /// Linear search by name over all templates, slot 0 included; returns the first match or null.
    /// </summary>
    public cGlaTemplate findTemplate(string name)
    {
      foreach (cGlaTemplate vTemplate in this.vTemplates)
      {
        if (vTemplate.getName() == name)
          return vTemplate;
      }
      return (cGlaTemplate) null;
    }

    /// <summary>
    /// Collects every scene whose template name equals the argument, in load order; an empty list
    /// means none matched.
    /// </summary>
    public List<cGlaScene> findScenesOfType(string name)
    {
      List<cGlaScene> cGlaSceneList = new List<cGlaScene>();
      foreach (cGlaScene vScene in this.vScenes)
      {
        if (vScene.getTemplate().getName() == name)
          cGlaSceneList.Add(vScene);
      }
      return cGlaSceneList;
    }

    /// <summary>
    /// Counts only scenes kept by the load filter, not every scene in the file.
    /// </summary>
    public int getNumScenes()
    {
      return this.vScenes.Count;
    }

    /// <summary>
    /// Index follows load order; an index outside 0 to getNumScenes() - 1 makes the List indexer
    /// throw ArgumentOutOfRangeException.
    /// </summary>
    public cGlaScene getScene(int i)
    {
      return this.vScenes[i];
    }

    /// <summary>
    /// cGlaKey must be a reference type, because the loaders assign fields through the List
    /// indexer, so storing it here lets setScene write into the track it came from.
    /// </summary>
    private struct sSceneRefPatch
    {
      public string sceneName;
      public cGlaKey<cGlaScene> ppScene;

      public sSceneRefPatch(string sceneName, cGlaKey<cGlaScene> ppScene)
      {
        this.sceneName = sceneName;
        this.ppScene = ppScene;
      }

      public void setScene(cGlaScene isc)
      {
        this.ppScene.value = isc;
      }
    }

    /// <summary>
    /// ppElement receives the resolved element, and pEvent, set only for zone out-events, is the
    /// object through which the result reaches the loaded data.
    /// </summary>
    private struct sElementRefPatch
    {
      public string elementName;
      public cGlaScene pScene;
      public cGlaElement ppElement;
      public cElementAndMsg pEvent;

      public sElementRefPatch(string elementName, cGlaElement ppElement, cGlaScene pScene)
      {
        this.elementName = elementName;
        this.pScene = pScene;
        this.ppElement = ppElement;
        this.pEvent = (cElementAndMsg) null;
      }

      /// <summary>
      /// Stores the element on the patch and, when an event is attached, also sets that event's
      /// pElement to the same element.
      /// </summary>
      public void setElement(cGlaElement iel)
      {
        this.ppElement = iel;
        if (this.pEvent != null)
          this.pEvent.pElement = iel;
      }
    }
  }
}
