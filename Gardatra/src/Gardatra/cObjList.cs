/*
 * Keeps a list of game objects, runs their per-frame update and draw, and defers their removal.
 * update_all only queues objects whose shouldDelete is true before or after their update.
 * flush_deleted, called afterwards, calls flush on each queued object and removes it from objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardatra
{
   class cObjList<T> where T : cGameObj
   {
      public List<T> objects = new List<T>();
      private List<T> delete_list = new List<T>();
      
      public cObjList()
      { }

      ~cObjList()
      {
         delete_all_now();
         objects = null;
         delete_list = null;
      }
      
      public void flush_deleted()
      {
         foreach (T o in delete_list)
         {
            o.flush();
            objects.Remove(o);
         }
         delete_list.Clear();
      }	
      
      private void delete_later(T pObj)
      { delete_list.Add(pObj); }	
      
      /// <summary>
      /// Throws on null, so every element can have its methods called in update_all and the draw
      /// loops.
      /// </summary>
      public void push_back(T pObj)
      {
         if (pObj == null)
         {
            throw new Exception();
         }
         objects.Add(pObj);
      }
      
      /// <summary>
      /// Drops all objects and pending deletions without calling flush; the null checks cover lists
      /// that are already set to null.
      /// </summary>
      public void delete_all_now()
      {
          if (objects != null)
          {
              for (int i = 0; i < objects.Count(); i++)
              { objects[i] = null; }
              objects.Clear();
          }

          if (delete_list != null)
          {
              for (int i = 0; i < delete_list.Count(); i++)
              { delete_list[i] = null; }
              delete_list.Clear();
          }
      }
      
      public void update_all()
      {
          // Removal waits in delete_list because removing from objects here would invalidate this
          // enumeration; for the same reason, nothing may be added to objects during this loop.
          foreach (T o in objects)
          {
              if (o.shouldDelete())
              { delete_later(o); }
              else
              {
                  o.update();
                  if (o.shouldDelete())
                  { delete_later(o); }
              }
          }
      }
      
      public void draw_all(cGfx2D gfx)
      {
          foreach (T o in objects)
           { o.draw(gfx); }
      }
      
      public void draw_all_bounds(cGfx2D gfx)
      {
          foreach (T o in objects)
          { o.drawBounds(gfx); }
      }
      
      private void clear()
      { objects.Clear(); }
      
      public int get_size()
      { return objects.Count; }
   };

}
