using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Ellevo.Windows.Controls
{
   public class TextHighlighter : DependencyObject
   {
      public static readonly DependencyProperty TextHighlightSettingsProperty;

      static TextHighlighter()
      {
         TextHighlightSettingsProperty = DependencyProperty.RegisterAttached(
            "TextHighlightSettings",
            typeof(TextHighlightSettings),
            typeof(TextHighlighter),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
      }

      public TextHighlighter(TextHighlightSettings settings)
      {
         _settings = settings;
         _brushBackBackground = BrushFactory.Solid(_settings.BackBackgroundColor);
         _brushBackForeground = BrushFactory.Solid(_settings.BackForegroundColor);
         _brushFrontBackground = BrushFactory.Solid(_settings.FrontBackgroundColor);
         _brushFrontForeground = BrushFactory.Solid(_settings.FrontForegroundColor);
      }

      public TextHighlightSettings Settings
      {
         get => _settings;
      }

      public IEnumerable<Inline> HighlightText(string text)
      {
         var result = new List<Inline>();
         var segments = GetHighlightSegments(text);            

         int startThreshold = 0;
         foreach (var segment in segments.Safe())
         {
            int textLength = segment.Item1 - startThreshold;
            if (textLength > 0)
            {
               result.Add(new Run(text.Substring(startThreshold, textLength)));
            }

            var keyword = text.Substring(segment.Item1, segment.Item2);
            var run = new Run(keyword);

            var colors = GetHighlightBrushes(keyword);

            run.Foreground = colors?.Item1;
            run.Background = colors?.Item2;

            result.Add(run);
            startThreshold = segment.Item1 + segment.Item2;
         }

         if (text != null && startThreshold < text.Length)
         {
            result.Add(new Run(text.Substring(startThreshold)));
         }
         return result;
      }

      private Tuple<SolidColorBrush, SolidColorBrush> GetHighlightBrushes(string keyword)
      {
         var keywords = _settings.BackKeywords ?? EmptyEnumerable<string>.Instance;
         var comparer = _settings.CaseSensitive ? StringComparer.CurrentCulture : StringComparer.CurrentCultureIgnoreCase;

         if (keywords.Contains(keyword, comparer))
            return Tuple.Create(_brushBackForeground, _brushBackBackground);

         keywords = _settings.FrontKeywords ?? EmptyEnumerable<string>.Instance;
         if (keywords.Contains(keyword, comparer))
            return Tuple.Create(_brushFrontForeground, _brushFrontBackground);

         return null;
      }

      public List<Tuple<int, int>> GetHighlightSegments(string text)
      {
         if (string.IsNullOrWhiteSpace(text))
            return null;

         var keywords = new List<Tuple<int, int>>();

         var allKeywords = (_settings.BackKeywords ?? EmptyEnumerable<string>.Instance).Concat(_settings.FrontKeywords ?? EmptyEnumerable<string>.Instance)
                                       .Where(k => !string.IsNullOrEmpty(k))
                                       .ToArray();            

         int startIdx = 0;
         while (startIdx < text.Length)
         {
            Tuple<string, int> nearest = FindNearestMatch(text, startIdx, allKeywords);
            
            if (nearest == null)
               break;

            string nearestK = nearest.Item1;
            int nearestIdx = nearest.Item2;
            if (_settings.WholeWords)
            {
               // if whole words matching is enabled need to check that found keyword is not a part of a longer word

               // check left part of the found keyword, if keyword is matched from string begin then we have complete word at left
               bool validLeft = nearestIdx == 0;
               if (!validLeft)
               {
                  // keyword matched not from the string begin, need to check that it is preceded by valid split character
                  // any character which is not a letter or digit is considered as valid split character
                  validLeft = !char.IsLetterOrDigit(text[nearestIdx - 1]);
               }
               
               if (validLeft)
               {
                  // check right part of the found keyword, if keyword is matched to the end of string then we have complete word at right
                  int nearestRight = nearestIdx + nearestK.Length;
                  bool validRight = nearestRight == text.Length;
                  if (!validRight)
                  {
                     // keyword matched not to the end of string, need to check that next character is valid split character
                     validRight = !char.IsLetterOrDigit(text[nearestRight]);
                  }

                  if (validRight)
                  {
                     keywords.Add(Tuple.Create(nearestIdx, nearestK.Length));
                  }
               }
            }
            else
            {
               // add any finding of keyword in text
               keywords.Add(Tuple.Create(nearestIdx, nearestK.Length));
            }            
            startIdx = nearestIdx + nearestK.Length;
         }

         return keywords;
      }

      private Tuple<string, int> FindNearestMatch(string text,
                                                  int idxFrom,
                                                  IEnumerable<string> keywords)
      {
         int minIdx = -1;
         string keyword = null;
         foreach (string k in keywords)
         {
            int idx = text.IndexOf(k, idxFrom, _settings.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
               continue;

            if (minIdx < 0 || minIdx > idx || (minIdx == idx && k.Length > keyword.Length))
            {
               minIdx = idx;
               keyword = k;
            }
         }

         return minIdx < 0 ? null : Tuple.Create(keyword, minIdx);
      }

      private readonly TextHighlightSettings _settings;
      private readonly SolidColorBrush _brushBackBackground;
      private readonly SolidColorBrush _brushBackForeground;
      private readonly SolidColorBrush _brushFrontBackground;
      private readonly SolidColorBrush _brushFrontForeground;
   }
}
