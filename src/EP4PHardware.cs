using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SerialPorts;

namespace Hardware
{
  public class EP4FileInfo : IComparable
  {
    /// <summary>
    /// CompareTo orders entries only by this string, so sorting mixes directories unless it holds
    /// the full path.
    /// </summary>
    public string FullName;       //must be Full Name or compare will not work !!! SEE BELOW !!!
    public int    Length;
    public string WriteTime;
    public string WriteDate;
    public string Note;

    private DateTime LastWriteTime;
    private bool     badTime;

    public EP4FileInfo(string FullName, int Length, string WriteDate, string WriteTime, string Note)
    {
      this.FullName  = FullName;
      this.Length    = Length;
      this.WriteTime = WriteTime;
      this.WriteDate = WriteDate;
      this.Note      = Note;
      try
      {
        badTime = false;
        // The date and time strings are joined with no separator, for example "01/02/2003" +
        // "10:00" gives "01/02/200310:00". Any value that does not parse sets badTime.
        LastWriteTime = DateTime.Parse(WriteDate + WriteTime);
      }
      catch (Exception exp)
      {
        badTime = true;
        exp.ToString();
      }
    }

    /// <summary>
    /// Throws InvalidCastException when obj is not an EP4FileInfo.
    /// </summary>
    public  int CompareTo(object obj)
    {
      return ( FullName.CompareTo(((EP4FileInfo)obj).FullName) );
    }
  }


  public class EP4File
  {
    private SaveFileDialog saveFileDialog;
    public string strDevLanguage;

    public EP4File()
    {
    }

    /// <summary>
    /// Returns the index one before the match start, for example pattern "AB" in bytes "xAB"
    /// returns 0, not 1. After a mismatch the current byte is checked again as a possible start.
    /// </summary>
    protected int ArrayIndexOf(byte[] bArray, string str)
    {
      int i = 0; 
      int j = -1;
      int iCount= str.Length;

      foreach (byte c in bArray )
      {
        j++;
        if ( c == str[i] )
          i++;
        else
          i = ( c == str[0] ) ? 1 : 0;

        if (i == iCount)
          return ( j-iCount);
      }

      return -1;
    }

    public string   WritetoPC(string strFileName, string strFileNum, string strPath, String strFileData)
    {
      string strNewFile;
      string strRetFileName;
      // The part after the last backslash is the bare file name; with no backslash the whole
      // string is kept.
      string strFileName1 = Regex.Replace(strFileName, ".*\\\\", "");
      string strPath1     = Regex.Replace(strFileName, Regex.Escape(strFileName1), "");

      //if there is a existing file with the same name open FileSaveDialog and Prompt to change the name of the file
      saveFileDialog = new SaveFileDialog();

      try
      {
        // Drops every line up to and including the last line that ends in OK, removing the command
        // echo ahead of the file body.
        strFileData = Regex.Replace(strFileData, ".*OK\r\n", "");

        // 10/29/2003 : if Filename has "\" in it, parse off the old name and use the orginal 
        // path in the Title Bar.
        if ( strFileName1.Length > 0 )
        {
          strNewFile = strPath + "\\" + strFileName1;

          // XFER names file in a way that requries = any 4L? file has a number
          char []SplitChar = {'.'};
          // Everything in the file name after its first dot is dropped; strPath is kept whole.
          string []splitFilename = strFileName1.Split(SplitChar);
          if ( splitFilename.Length > 1 )
          {
            if( strFileNum.Length > 0 )
            {
              strNewFile = strPath + "\\" + splitFilename[0]+strFileNum+".4CL";
            }
            else
            {
                strNewFile = strPath + "\\" + splitFilename[0]+".4CL";
            }
          }

          FileInfo NewFile = new FileInfo(strNewFile);
          if ( NewFile.Exists == true )
          {
            saveFileDialog.FileName = strNewFile;
            saveFileDialog.InitialDirectory = strPath;
            saveFileDialog.Title = "File already Exists, Please rename it.";
            saveFileDialog.AddExtension = true;
            saveFileDialog.Filter = "EPOCH 4 Seies Collected Files (*.4CL)| *.4CL";
            // If the user cancels, nothing is written.
            if ( saveFileDialog.ShowDialog() != DialogResult.OK )
              return null;
            string StrFileName = saveFileDialog.FileName;

            if ( StrFileName != "" )
              strNewFile = StrFileName;
          }

          // This is the new file name without the path
          strRetFileName = Regex.Replace(strNewFile, ".*\\\\", "");

          // 10/29/2003 :  The 4CL file must be 8 characters or less in 
          // the EP4.  If the file is only a path name.
          if ( strFileNum.Length == 0 )
          {
            string tmpName = strRetFileName;
            // More than 12 characters means longer than 8.3 with a four-character extension, for
            // example "LONGNAME1.4CL" (13) becomes "LONGNAME.4CL". The base name needs at least 8
            // characters for Substring not to throw.
            if ( tmpName.Length > 12 )
            {
              tmpName = Path.GetFileNameWithoutExtension(tmpName).Substring(0,8) + ".4CL";
            }

            // 10/29/2003 : fix-up the file data so it is the same as the file without 
            // the extra : number.
            strFileData = Regex.Replace(strFileData, Regex.Escape(strFileName1), tmpName);
          }

          NewFile = new FileInfo(strNewFile);
          StreamWriter sw = NewFile.CreateText();
          sw.Write(strFileData);
          sw.Flush();
          sw.Close();

          saveFileDialog.Dispose();
          return strNewFile;
        }
      }
      catch(Exception exp)
      {
        exp.ToString();
        throw exp;
      }

      // Reached only when strFileName has no name part after the last backslash.
      return null;
    }

    public string   WritetoPCByte(string strFileName, string strFileNum, string strPath, byte[] bFileData)
    {
      string strNewFile;
      string strNewFileSaveName = strFileName;
      string strRetFileName;
      string strFileName1 = Regex.Replace(strFileName, ".*\\\\", "");
      string strPath1     = Regex.Replace(strFileName, Regex.Escape(strFileName1), "");

      //if there is a existing file with the same name open FileSaveDialog and Prompt to change the name of the file
      saveFileDialog = new SaveFileDialog();
      try
      {
        byte[] brFileData = null;
        // ArrayIndexOf returns one before the match, so iEndScp+3 keeps the data through the first
        // CRLF of the "\r\nOK\r\n" marker and drops "OK\r\n".
        int iEndScp       = ArrayIndexOf(bFileData, "\r\nOK\r\n");

        // When the marker is missing, or ArrayIndexOf returns 0, the whole buffer is copied.
        if (iEndScp > 0)
        {
          brFileData = new byte[iEndScp+3];
          for (int i=0; i<iEndScp+3; i++)
            brFileData[i] = bFileData[i];
        }
        else
        {
          brFileData = new byte[bFileData.Length];
          bFileData.CopyTo(brFileData, 0);
        }


        // 10/29/2003 : if Filename has "\" in it, parse off the old name and use the orginal 
        // path in the Title Bar.
        if ( strFileName1.Length > 0 )
        {
          strNewFile = strPath + "\\" + strFileName1;

          // XFER names file in a way that requries = any 4L? file has a number
          char []SplitChar = {'.'};
          string []splitFilename = strFileName1.Split(SplitChar);
          if ( splitFilename.Length > 1 )
          {
            if( strFileNum.Length > 0 )
            {
              strNewFile = strPath + "\\" + splitFilename[0]+strFileNum+".4CL";
            }
            else
            {
              strNewFile = strPath + "\\" + splitFilename[0]+".4CL";
            }
          }

          FileInfo NewFile = new FileInfo(strNewFile);
          if ( NewFile.Exists == true )
          {
            saveFileDialog.FileName = strNewFile;
            saveFileDialog.InitialDirectory = strPath;
            saveFileDialog.Title = "File already Exists, Please rename it.";
            saveFileDialog.AddExtension = true;
            saveFileDialog.Filter = "EPOCH 4 Seies Collected Files (*.4CL)| *.4CL";
            if ( saveFileDialog.ShowDialog() != DialogResult.OK )
              return null;
            string StrFileName = saveFileDialog.FileName;

            if ( StrFileName != "" )
              strNewFile = StrFileName;
          }
          // This is the new file name without the path
          strRetFileName = Regex.Replace(strNewFile, ".*\\\\", "");

          // 10/29/2003 :  The 4CL file must be 8 characters or less in 
          // the EP4.  If the file is only a path name.
          if ( strFileNum.Length == 0 )
          {
            strNewFileSaveName = strRetFileName;
            if ( strNewFileSaveName.Length > 12 )
            {
              strNewFileSaveName = Path.GetFileNameWithoutExtension(strNewFileSaveName).Substring(0,8) + ".4CL";
            }
          }

          FileStream fs = new FileStream(strNewFile,FileMode.Create);
          BinaryWriter br = new BinaryWriter(fs);

          // write standard xml declaration to begining of 4CL file
          string hdr;
          // Any text holding "JAPANESE" picks shift-jis. A null strDevLanguage throws.
          if (strDevLanguage.IndexOf("JAPANESE",0) >= 0)
            hdr = "<?xml version=\"1.0\" encoding=\"shift-jis\"?>";
          else
            hdr = "<?xml version=\"1.0\" encoding=\"windows-1251\"?>";	//Russian
          // The declaration is padded to 80 characters plus a CR, so the written header is 81
          // bytes. This matches the source offset 81 used next.
          hdr = hdr.PadRight(80,' ');
          br.Write(hdr.ToCharArray());
          br.Write('\r');

          // Copies source bytes 81 to 173, the 93-byte setup and OTR header, unchanged.
          for ( int i = 81 ; i < 81+93 ; i++ )    // Set up section + OTR header
            br.Write(brFileData[i]);

          // The file name field is padded with '_' to at least 8 characters, for example "AB"
          // becomes "AB______.4CL". The source name field taken to span bytes 174 to 185 is
          // replaced.
          string FileNameField = Path.GetFileNameWithoutExtension(strNewFileSaveName);
          FileNameField = FileNameField.PadRight(8,'_');

          FileNameField += ".4CL";
          // Ver 2.01.028 : updated to cover CLE file
          if ( strFileNum.Length == 0 )
          {
            br.Write(FileNameField.ToCharArray());
          }
          else
          {
            // When a file number is given, the caller's name is written as is, and its length can
            // differ from 12 bytes.
            br.Write(strNewFileSaveName.ToCharArray());
          }

          // The rest of the data is copied from byte 186 on. Input shorter than 174 bytes throws
          // in the earlier loop.
          for ( int i = 186 ; i < brFileData.Length ; i++ )
            br.Write(brFileData[i]);
          fs.Close();

          saveFileDialog.Dispose();
          return strNewFile;
        }
      }
      catch(Exception exp)
      {
        exp.ToString();
        throw exp;
      }

      return null;
    }
  }

  public class MG2File
  {
    private SaveFileDialog saveFileDialog;

    public MG2File()
    {
    }

    public bool   WritetoPC(string strPath, string strSurveyName, String strFileData)
    {
      bool bRet = false;
      string strNewFile;

      //if there is a existing file with  same name open FileSaveDialog and Prompt to change the name of the file
      saveFileDialog = new SaveFileDialog();
      strFileData = Regex.Replace(strFileData, ".*OK\r\n", "");

      // An empty survey name writes nothing and returns false.
      if ( strSurveyName.Length > 0 )
      {
        strNewFile = strPath + "\\" + strSurveyName.Trim()+".txt";
        FileInfo NewFile = new FileInfo(strNewFile);
        if ( NewFile.Exists == true )
        {
          saveFileDialog.FileName = strNewFile;
          saveFileDialog.InitialDirectory = strPath; 
          saveFileDialog.Title = "File already Exists, Please rename it."; 
          saveFileDialog.AddExtension = true;
          saveFileDialog.Filter = "Text File (*.txt)| *.txt";
          if ( saveFileDialog.ShowDialog() != DialogResult.OK )
            return false;
          string StrFileName = saveFileDialog.FileName;
         
          if ( StrFileName != "" )
            strNewFile = StrFileName;
        }

        NewFile = new FileInfo(strNewFile);
        StreamWriter sw = NewFile.CreateText();
        sw.Write(strFileData);
        sw.Flush();
        sw.Close();
        
        saveFileDialog.Dispose();
        bRet = true;
      }

      return bRet;
    }
  }

  public class EP4FileInfoCollection : System.Collections.IEnumerable
  {
    public EP4FileInfoCollection()
    {
      ep4fileinfo = new ArrayList();
      dirty       = false;
    }
    //-------------------------------------------------------------------------
    #region GetEnumerator
    public System.Collections.IEnumerator GetEnumerator()
    {
      // Getting a new enumerator clears the flag, which invalidates the check for every other
      // enumerator still in use.
      dirty = false;
      return new EP4FileInfoEnumerator(this);
    }
    #endregion
    //-------------------------------------------------------------------------
    #region Add
    public int Add(Object value)
    {
      dirty = true;
      return ep4fileinfo.Add(value);
    }
    #endregion
    //-------------------------------------------------------------------------
    #region Clear
    public void Clear()
    {
      dirty = true;
      ep4fileinfo.Clear();
    }
    #endregion
    //-------------------------------------------------------------------------
    #region Count
    public int Count
    {
      get {return ep4fileinfo.Count;}
    }
    #endregion
    //------------------------------------------------------------------------
    public class EP4FileInfoEnumerator : System.Collections.IEnumerator
    {
      protected int position;
      protected EP4FileInfoCollection collection;

      public EP4FileInfoEnumerator(EP4FileInfoCollection collection)
      {
        this.collection = collection;
        position        = -1;
      }

      //-------------------------------------------------------------------------
      #region IEnumerator Members
      public Object Current
      {
        get
        {
          // Reading Current after any Add or Clear throws until Reset or GetEnumerator is called.
          if (position < 0 || position >= collection.ep4fileinfo.Count || collection.dirty)
          {
            throw new InvalidOperationException();
          }
          return collection.ep4fileinfo[position];
        }
      }

      public void Reset()
      {
        collection.dirty = false;
        position = -1;
      }

      public bool MoveNext()
      {
        if (collection.dirty)
        {
          throw new InvalidOperationException();
        }
        position++;
        return (position < collection.ep4fileinfo.Count);
      }
      #endregion
    }
    //-------------------------------------------------------------------------
    #region Member Data 
    protected   ArrayList   ep4fileinfo;
    protected   bool        dirty;
    #endregion
    //-------------------------------------------------------------------------
  }
}
