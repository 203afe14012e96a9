/*
 * Splits a T-SQL script into batches wherever a line consists of the batch separator, returning
 * one StringBuilder per batch. Parse takes the script one line at a time, keeping each line's
 * trailing line breaks. ConsumeLeadingWhiteSpaceAndComments strips leading blanks and block
 * comments from each line before it is tested as a separator. Separator lines are dropped rather
 * than appended. A new batch is only opened when the next ordinary line arrives, so an empty
 * script yields an empty list, and repeated or trailing separators never yield empty batches.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
   using System;
   using System.Collections.Generic;
   using System.Text;
   
   /// <summary>
   /// Class for parsing TSQL using a batch separator such as GO.
   /// </summary>
   public static class SqlParser
   {
      public static List<StringBuilder> Parse(string sql, string batchSeparator)
      {
         // Starts true so that the first ordinary line opens the first batch.
         bool isNewBatch = true;
         char[] charPattern = { '\r', '\n' };
         string front = "";

         List<StringBuilder> batches = new List<StringBuilder>();

         while (sql != "")
         {
            // Finds the first CR or LF, or returns -1 if the rest of the script is a single line.
            int indexOfLineBreak = sql.IndexOfAny(charPattern);

            if (indexOfLineBreak != -1)
            {
               // Steps past the whole run of CR/LF characters so the line keeps its own breaks.
               // For "SELECT 1\r\nGO\r\n", front becomes "SELECT 1\r\n" and sql becomes "GO\r\n".
               while (indexOfLineBreak + 1 <= sql.Length)
               {
                  if (sql[indexOfLineBreak] != '\r' &&
                        sql[indexOfLineBreak] != '\n')
                     break;
                  indexOfLineBreak++;
               }

               front = sql.Substring(0, indexOfLineBreak);
               sql = sql.Substring(indexOfLineBreak);
            }
            else
            {
               front = sql;
               sql = "";
            }


            bool isSeparator = false;
            // The line is tested with leading blanks and block comments removed, but the untouched
            // front is what gets appended.
            string ucfront = ConsumeLeadingWhiteSpaceAndComments(front);

            // Only the line is upper-cased, so a separator is matched regardless of case only when
            // batchSeparator is passed in upper case.
            if (ucfront.ToUpper().StartsWith(batchSeparator))
            {
               //found separator
               isSeparator = true;

               ucfront = ucfront.Substring(2);
               //kill trailing comments
               ucfront = ConsumeLeadingWhiteSpaceAndComments(ucfront);

               // Text after the separator that is not a comment marks the line as ordinary: "GOTO
               // label" is kept as code, while "GO -- end" is a separator.
               if (ucfront.Length > 2 && !ucfront.StartsWith("--") && !ucfront.StartsWith("\r\n"))
               {
                  //found something not a line break or comment, so it isn't
                  //a separator
                  isSeparator = false;
               }
            }

            // The separator line is discarded, and the next ordinary line will start a fresh
            // batch.
            if (isSeparator) { isNewBatch = true; continue; }


            if (isNewBatch)
            {
               // The new batch is created with an initial capacity of 1024 characters.
               batches.Add(new StringBuilder(1024));
               isNewBatch = false;
            }


            //just a regular line
            batches[batches.Count - 1].Append(front);
         }

         return batches;
      }


      //Eats leading comments (single or multiline) and white space
      private static string ConsumeLeadingWhiteSpaceAndComments(string inString)
      {
         // Tabs become spaces so that Trim and the comment checks below treat them like any other
         // blank.
         string retString = inString;
         retString = retString.Replace('\t', ' ');

         bool foundComment = true;

         while (foundComment)
         {
            foundComment = false;
            retString = retString.Trim();

            if (retString.Length >= 2)
            {
               if (retString.StartsWith("/*"))
               {
                  int pos = retString.IndexOf("*/");
                  if (pos == -1)
                  {
                     // An unterminated block comment swallows the rest of the line, leaving
                     // nothing to test.
                     retString = "";
                  }
                  else
                  {
                     retString = retString.Substring(pos + 2);
                     foundComment = true;
                  }
               }
            }
         }

         return retString;
      }
   }
}
