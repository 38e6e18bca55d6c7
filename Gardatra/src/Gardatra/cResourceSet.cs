/*
 * Loads game assets into named sets kept in a static registry, with one current set that every
 * static Load method searches and fills. StartLoading selects or creates that set and unloads the
 * previous set's hardware data, and EndLoading finalizes the sprite set and resources of the
 * current set. Each loader bumps a shared file counter; in a counting pass it returns null at
 * once, otherwise it returns an item already registered under the filename or loads one and
 * records it in both a list and a filename map. Some loaders report progress through a static
 * callback. Dispose unloads both content managers and empties the collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using System.IO;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

namespace Gardatra
{
	class cResourceSet
	{
		/// <summary>
		/// When true, every static loader only increments numberFiles and returns null, so a pass
		/// can count the files without loading them.
		/// </summary>
		private static bool bCountingFiles = false;
		/// <summary>
		/// Running count passed with totalFilesToLoad to pCallBack as progress.
		/// </summary>
		private static int numberFiles = 0;
		private static int totalFilesToLoad = 0;
		private static LoadCallback pCallBack = null;


		public delegate void LoadCallback(int currentFile, int fileToLoad);

		private bool bHardwareLoaded;
		private String groupName;
		private cSpriteSet pSpriteSet;

		private ContentManager contentManager;
		private ContentManager spriteContentManager;

		private List<cResource> lsResources = new List<cResource>();
		private List<Texture2D> lsTextures = new List<Texture2D>();

		/// <summary>
		/// Filename lookups used for reuse; lsResources and lsTextures hold the same items in the
		/// order they were added.
		/// </summary>
		private Dictionary<string, cResource> mapResources = new Dictionary<string, cResource>();
		private Dictionary<string, Texture2D> mapTextures = new Dictionary<string, Texture2D>();

		/// <summary>
		/// Read and filled by every static loader; null after a counting StartLoading until the
		/// next normal one.
		/// </summary>
		private static cResourceSet pCurrentResSet = null;

		private static Dictionary<string, cResourceSet> allResourceSets = new Dictionary<string, cResourceSet>();

		private cResourceSet(String gname)
		{
			groupName = gname;
			bHardwareLoaded = false;
			pSpriteSet = new cSpriteSet();

			// Registering here replaces any earlier set stored under the same group name.
			allResourceSets[groupName] = this;

			// Both managers resolve names under the Content root. LoadTexture uses contentManager,
			// and GetSpriteContentManager hands out the other one.
			contentManager = new ContentManager(cMainGame.get().Services);
			contentManager.RootDirectory = "Content";

			spriteContentManager = new ContentManager(cMainGame.get().Services);
			spriteContentManager.RootDirectory = "Content";
		}

		~cResourceSet()
		{
			if (spriteContentManager != null)
			{
				spriteContentManager.Unload();
				spriteContentManager.Dispose();
				spriteContentManager = null;
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}

			if (contentManager != null)
			{
				contentManager.Unload();
				contentManager.Dispose();
				contentManager = null;
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}

			groupName = null;
			for (int i = 0; lsTextures != null && i < lsTextures.Count(); i++)
			{
				lsTextures[i] = null;
			}
			lsTextures.Clear();
			lsTextures = null;

			for (int j = 0; lsResources != null && j < lsResources.Count(); j++)
			{
				lsResources[j] = null;
				// dont kill resources here, GLA sets own the resources
			}

			lsResources.Clear();
			lsResources = null;

			for (int i = 0; mapResources != null && i < mapResources.Count(); i++)
			{
				string name = mapResources.ElementAt(i).Key;
				mapResources[name] = null;
			}
			mapResources.Clear();
			mapResources = null;

			for (int i = 0; mapTextures != null && i < mapTextures.Count(); i++)
			{
				string name = mapTextures.ElementAt(i).Key;
				mapTextures[name] = null;
			}
			mapTextures.Clear();
			mapTextures = null;

			if (pSpriteSet != null)
			{
				pSpriteSet.Dispose();
				pSpriteSet = null;
			}
		}
		/* Dispose all the resources and remove from the list */
		private void Dispose()
		{
			// ContentManager.Unload disposes the assets it loaded, so textures in mapTextures that
			// came through contentManager are already disposed when the loop below checks
			// IsDisposed.
			if (spriteContentManager != null)
			{
				spriteContentManager.Unload();
				spriteContentManager.Dispose();
				spriteContentManager = null;
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}

			if (contentManager != null)
			{
				contentManager.Unload();
				contentManager.Dispose();
				contentManager = null;
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}

			if (lsTextures != null)
			{
				for (int i = 0; i < lsTextures.Count(); i++)
				{
					lsTextures[i] = null;
				}
				lsTextures.Clear();
			}

			if (lsResources != null)
			{
				for (int i = 0; i < lsResources.Count(); i++)
				{
					lsResources[i] = null;
					// dont kill resources here, GLA sets own the resources
				}
				lsResources.Clear();
			}

			if (mapResources != null)
			{
				for (int j = 0; j < mapResources.Count(); j++)
				{
					string name = mapResources.ElementAt(j).Key;
					mapResources[name] = null;
				}
				mapResources.Clear();
			}

			if (mapTextures != null)
			{
				for (int i = 0; i < mapTextures.Count(); i++)
				{
					string name = mapTextures.ElementAt(i).Key;
					// Disposed entries are skipped, but the Clear that follows empties the map
					// either way.
					if(!mapTextures[name].IsDisposed)
						mapTextures[name] = null;
				}
				mapTextures.Clear();
			}

			if (pSpriteSet != null)
			{
				// Leaves pSpriteSet null, which isEmpty treats as part of being empty.
				pSpriteSet.Dispose();
				pSpriteSet = null;
			}
		}

		private bool isEmpty()
		{
			return (pSpriteSet == null && lsResources.Count == 0);
		}

		private void hardwareLoad()
		{
			hardwareLoad(true);
		}
		/// <summary>
		/// Uploads the sprite set once until hardwareUnLoad resets the flag; the parameterless
		/// overload passes true.
		/// </summary>
		private void hardwareLoad(bool bDeleteSource)
		{
			if (!bHardwareLoaded)
			{
				pSpriteSet.hardwareLoad(bDeleteSource);
				bHardwareLoaded = true;
			}
		}
		private void hardwareUnLoad()
		{
			if (bHardwareLoaded)
			{
				pSpriteSet.hardwareUnLoad();
				bHardwareLoaded = false;
			}
		}

		private void finalize()
		{
			// Runs from EndLoading after a normal pass: the sprite set first, then each resource
			// in the order it was added.
			pSpriteSet.finalize();
			foreach (cResource pres in lsResources)
			{
				pres.finalize();
			}
		}

		private bool isHardwareLoaded()
		{
			return bHardwareLoaded;
		}

		private void addResource(cResource pres)
		{
			lsResources.Add(pres);
		}
		private void addTexture(Texture2D pres)
		{
			lsTextures.Add(pres);
		}
		/// <summary>
		/// A filename already in the map has its entry replaced, but the list gains another
		/// element, so lsResources can hold more items than mapResources.
		/// </summary>
		private void addResource(String filename, cResource pres)
		{
			mapResources[filename] = pres;
			addResource(pres);
		}
		private void addTexture(String filename, Texture2D pres)
		{
			mapTextures[filename] = pres;
			addTexture(pres);
		}
		private Texture2D findTexture(String filename)
		{
			Texture2D pRet;

			if (mapTextures.TryGetValue(filename, out pRet))
			{
				return pRet;
			}

			return null;
		}

		private cResource findResource(String filename)
		{
			cResource pRet;

			if (mapResources.TryGetValue(filename, out pRet))
			{
				return pRet;
			}

			return null;
		}
		/// <summary>
		/// Uses an 'is T' test, so subclasses of T are included and null entries are skipped.
		/// </summary>
		private List<T> getResoucesOfType<T>() where T : cResource
		{
			List<T> pRet = new List<T>();
			foreach (cResource pres in lsResources)
			{
				if (pres is T)
				{
					pRet.Add(pres as T);
				}
			}

			return pRet;
		}
		private cSprite loadSprite(String filename, int groupID, uint flags)
		{
			cSprite pSpr = pSpriteSet.loadSprite(filename, groupID, flags);
			string fname = Path.GetFileName(filename);
			return pSpr;
		}
		private cSpriteSet getSpriteSet()
		{
			return pSpriteSet;
		}
		private String getGroupName()
		{
			return groupName;
		}

		private static cResourceSet findResourceSet(String name)
		{
			cResourceSet pRet;

			if (allResourceSets.TryGetValue(name, out pRet))
			{
				return pRet;
			}

			return null;
		}

		private cResource globalFindResource(String filename)
		{
			// Searches only this set's own map, not the other sets in allResourceSets.
			return findResource(filename);
		}
		private Texture2D globalFindTexture(String filename)
		{
			return findTexture(filename);
		}

		public static void SetLoadingCallback(LoadCallback pcallback)
		{
			pCallBack = pcallback;
		}

		// returns resource set
		public static cResourceSet StartLoading(String groupName, bool bCountFiles)
		{
			bCountingFiles = bCountFiles;

			// Unloads the previous set's hardware data in both modes, even when the same group
			// name is started again.
			if (pCurrentResSet != null)
			{
				pCurrentResSet.hardwareUnLoad();
			}

			pCurrentResSet = null;
			if (bCountFiles)
			{
				return null;
			}

			// Reuses a set already registered under this name, which keeps its cached resources.
			pCurrentResSet = cResourceSet.findResourceSet(groupName);
			if (pCurrentResSet == null)
			{
				pCurrentResSet = new cResourceSet(groupName);
			}

			return pCurrentResSet;
		}
		public static void EndLoading()
		{
			// Needs an earlier non-counting StartLoading so that pCurrentResSet is set.
			GC.Collect(); // hide those freezes

			if (!bCountingFiles)
			{
				pCurrentResSet.finalize();
			}
		}





		public static void RemoveResourceSet(String name)
		{
			// Disposes the set before removing it; an unknown name does nothing, and
			// pCurrentResSet is left unchanged.
			if (allResourceSets.ContainsKey(name) && allResourceSets[name] != null)
				allResourceSets[name].Dispose();
			allResourceSets.Remove(name);
		}

		public static ContentManager GetCurrentContentManager()
		{
			return pCurrentResSet.contentManager;
		}
		public static ContentManager GetSpriteContentManager()
		{
			return pCurrentResSet.spriteContentManager;
		}

		public static cGlaSet LoadGlaSet(String filename, List<String> sceneNames)
		{
			return LoadGlaSet(filename, sceneNames, 0);
		}

		public static cGlaSet LoadGlaSet(String filename, List<String> sceneNames, int groupID)
		{
			numberFiles++;
			if (bCountingFiles)
			{
				return null;
			}


			cGlaSet pGla = (cGlaSet)pCurrentResSet.globalFindResource(filename);

			LoadCallback oldCallback = pCallBack;
			// disable callback while loading, it gets multiplied with # of sprites
			pCallBack = null;

			// Saving and restoring numberFiles around cGlaSet.load drops anything counted during
			// that call, so the GLA counts as one file and the callback reports once, for example
			// 5 of the total after 4.
			int old_number_files = numberFiles;
			pGla = cGlaSet.load(filename, sceneNames, groupID);
			numberFiles = old_number_files;

			pCallBack = oldCallback;
			if (pGla != null)
			{
				pCurrentResSet.addResource(filename, pGla);
			}
			if (pCallBack != null)
			{
				pCallBack(numberFiles, totalFilesToLoad);
			}

			return pGla;
		}



		public static cGlaSet LoadGlaSet(String filename, String sceneName)
		{
			return LoadGlaSet(filename, sceneName, 0);
		}
		public static cGlaSet LoadGlaSet(String filename, String sceneName, int groupID)
		{
			List<String> sceneNames = new List<String>();
			// A null or empty scene name gives an empty list.
			if (sceneName != null && sceneName.Length > 0)
			{
				sceneNames.Add(sceneName);
			}
			return LoadGlaSet(filename, sceneNames, groupID);
		}

		public static cGlaSet LoadGlaSet(String filename)
		{
			numberFiles++;
			if (bCountingFiles)
			{
				return null;
			}


			cGlaSet pGla = (cGlaSet)pCurrentResSet.globalFindResource(filename);

			// Unlike the scene-list overload, this one returns a registered set early and never
			// calls pCallBack.
			if (pGla != null)
			{
				return pGla;
			}

			int old_number_files = numberFiles;
			pGla = cGlaSet.load(filename, 0);
			numberFiles = old_number_files;
			if (pGla != null)
			{
				pCurrentResSet.addResource(filename, pGla);
			}

			return pGla;
		}

		public static cSurface LoadSurface(String filename)
		{
			return LoadSurface(filename, 0x00);
		}
		public static cSurface LoadSurface(String filename, uint flags)
		{
			numberFiles++;
			if (bCountingFiles)
			{
				return null;
			}

			// The cast means a filename registered as another resource type throws
			// InvalidCastException.
			cSurface pSurface = (cSurface)pCurrentResSet.globalFindResource(filename);
			if (pSurface != null)
			{
				return pSurface;
			}

			// GardatraImage.LoadSurface calls LoadTexture, which increments numberFiles again, so
			// an uncached surface raises the count by two, for example from 3 to 5.
			pSurface = GardatraImage.LoadSurface(filename, flags);
			if (pSurface != null)
			{
				pCurrentResSet.addResource(filename, pSurface);
			}

			if (pCallBack != null)
			{
				pCallBack(numberFiles, totalFilesToLoad);
			}

			return pSurface;
		}



		public static Texture2D LoadTexture(String filename)
		{
			return LoadTexture(filename, 0x00);
		}
		public static Texture2D LoadTexture(String filename, uint flags)
		{
			flags = flags | 0x10;

			numberFiles++;
			if (bCountingFiles)
			{
				return null;
			}

			// An empty name has already been counted above but returns null without a lookup.
			if (filename.Length == 0)
			{
				return null;
			}
			String pvrName = filename;
			String ext = Path.GetExtension(pvrName);
			// The cache key is the directory, then the base name, then "pvr", with no separator,
			// so "Content/a.xnb" gives "Contentapvr"; it serves only for lookup in mapTextures.
			pvrName = (Path.GetDirectoryName(pvrName) + Path.GetFileNameWithoutExtension(pvrName)) + "pvr";
			Texture2D pTexture = pCurrentResSet.globalFindTexture(pvrName);
			if (pTexture != null)
			{
				return pTexture;
			}
			// remove "content/" from the beginning and ".xnb" from end
			filename = filename.Substring(8, filename.Length - 12);

			// The Substring above runs outside this try and needs at least 12 characters, so a
			// shorter name throws; "Content/a.xnb" (13 characters) becomes "a".
			try
			{
				pTexture = pCurrentResSet.contentManager.Load<Texture2D>(filename);
			}
			catch (GameUpdateRequiredException)
			{
				pTexture = null;
				cMainGame.get().GameUpdateExceptionHappened();
			}
			catch (Exception)
			{
				pTexture = null;
			}
			// A failed load caches nothing, so a later call for the same name tries the content
			// manager again.
			if (pTexture != null)
			{
				// Keyed by pvrName, not by the trimmed name given to the content manager.
				pCurrentResSet.addTexture(pvrName, pTexture);
			}

			return pTexture;
		}

		public static cSprite LoadSprite(String filename)
		{
			return LoadSprite(filename, 0, 0x00);
		}
		public static cSprite LoadSprite(String filename, int groupID)
		{
			return LoadSprite(filename, groupID, 0x00);
		}
		public static cSprite LoadSprite(String filename, int groupID, uint flags)
		{
			numberFiles++;
			if (bCountingFiles)
			{
				return null;
			}

			String pvrName = filename;
			// No cache lookup happens at this level, and progress is reported on every call.
			cSprite pSprite = pCurrentResSet.loadSprite(pvrName, groupID, flags);
			if (pCallBack != null)
			{
				pCallBack(numberFiles, totalFilesToLoad);
			}

			return pSprite;
		}

		public static cFont LoadFont(String filename)
		{
			// The graphics file defaults to the same path with a .png extension, for example
			// "fonts/a.fnt" gives "fonts/a.png".
			return LoadFont(filename, Path.ChangeExtension(filename,".png"));
		}

		public static cFont LoadFont(String filename, String GfxFileName)
		{
			numberFiles++;
			if (bCountingFiles)
			{
				return null;
			}

			cFont pFont = (cFont)pCurrentResSet.globalFindResource(filename);
			if (pFont != null)
			{
				return pFont;
			}

			// Fonts are counted but never reported through pCallBack.
			pFont = cFont.Load(filename, GfxFileName);
			if (pFont != null)
			{
				pCurrentResSet.addResource(filename, pFont);
			}

			return pFont;
		}

		public static cSound LoadSound(String filename)
		{
			// Defaults to volume 1 and priority 0.
			return LoadSound(filename, 1);
		}
		public static cSound LoadSound(String filename, float volume)
		{
			return LoadSound(filename, volume, 0);
		}
		public static cSound LoadSound(String filename, float volume, int priority)
		{
			numberFiles++;
			if (bCountingFiles)
			{
				return null;
			}

			cSound pSound = (cSound)pCurrentResSet.globalFindResource(filename);
			// A cache hit returns before the callback, so progress is reported only for files
			// actually loaded.
			if (pSound != null)
			{
				return pSound;
			}

			pSound = GardatraAudio.LoadSound(filename, volume, priority);
			if (pSound != null)
			{
				pCurrentResSet.addResource(filename, pSound);
			}

			if (pCallBack != null)
			{
				pCallBack(numberFiles, totalFilesToLoad);
			}

			return pSound;
		}

		public static cMusic LoadMusicStream(String filename)
		{
			numberFiles++;
			if (bCountingFiles)
			{
				return null;
			}

			cMusic pMusic = (cMusic)pCurrentResSet.globalFindResource(filename);
			if (pMusic != null)
			{
				return pMusic;
			}

			pMusic = GardatraAudio.LoadMusic(filename);
			if (pMusic != null)
			{
				pCurrentResSet.addResource(filename, pMusic);
			}

			if (pCallBack != null)
			{
				pCallBack(numberFiles, totalFilesToLoad);
			}

			return pMusic;
		}

		public static void ResetFileCount()
		{
			// Zeroes the counter for a new pass and clears cMainGame's bDrawnLoading flag.
			numberFiles = 0;
			cMainGame.get().bDrawnLoading = false;
		}
		private static int GetFileCount()
		{
			return numberFiles;
		}
		private static bool IsCountingFiles()
		{
			return bCountingFiles;
		}
		private static void SetFilesToLoad(int num)
		{
			totalFilesToLoad = num;
		}
		private static void CleanUp()
		{
			// Empties the registry without calling Dispose on the sets; pCurrentResSet keeps its
			// reference.
			allResourceSets.Clear();
		}

		private static List<T> GetResoucesOfType<T>() where T : cResource
		{
			List<T> pRet = new List<T>();

			foreach (KeyValuePair<string, cResourceSet> resSetAssoc in allResourceSets)
			{
				// Only sets whose hardware data is loaded contribute.
				if (resSetAssoc.Value.isHardwareLoaded())
				{
					pRet.AddRange(resSetAssoc.Value.getResoucesOfType<T>());
				}
			}

			return pRet;
		}



		private static uint GetSoundMemSize()
		{
			uint nSize = 0;

			return nSize;
		}
		private static uint GetTextureMemSize()
		{
			uint nSize = 0;

			return nSize;
		}

		private static void AddResource(cResource pres)
		{
			// Adds to the current set's list only, not to mapResources, so findResource cannot
			// later find this item by name.
			pCurrentResSet.addResource(pres);
		}
	}
}
