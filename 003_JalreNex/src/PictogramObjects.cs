/*
 * Loads a set of pictogram images and maps sensor ids to them, using a setup file of
 * brace-enclosed entries such as {light.png,201,202}. LoadPictogramIcons reads the file into raw
 * entries, parses each into a file name and an id list, then loads every named image from
 * MiroriaImagesDirectory, returning false at the first failing step. The entry with no ids becomes
 * the generic image used for unknown ids. The GetSensorImage overloads search the parsed ids,
 * GetFileListing lists image files from both directories, and CreateThumbnail scales an image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Drawing;


namespace JalreNex
{
  // Takes care of accessing the pictograms and setup files
  // All available images are loaded by LoadPictogramIcons
  // The setup file defines the sensor ids that match an image
  // and the default image when it is not defined there.
  public static class PictogramObjects
  {
    // Class for managing icons on control surface
    private static int [] [] _KnownSensors  = null ;
    /// <summary>
    /// Parallel arrays: setup entry n fills _FileNames[n], _KnownSensors[n] (null when it lists no
    /// ids) and, once loaded, _PictogramImages[n].
    /// </summary>
    private static string [] _FileNames     = null ;
    private static Image [] _PictogramImages = null ;
    private static Image _GenericImage = null ;
    private static ArrayList _ReadParams = new ArrayList() ;
    /// <summary>
    /// Index of the last entry written by ParseLineFromFile; -1 before the first.
    /// </summary>
    private static int _FreeSensor = -1 ;
    private static int _GenericIndex = 0 ;
    private static string _LocalImagesDir="" ;
    private static string _MiroriaImagesDir="" ;
    private static string PARAM_START = "{" ;
    private static string PARAM_END = "}" ;
    private static string COMMA_SEPARATOR = "," ;
    private static string [] _FileFilters = { "*.ico" , "*.png" , "*.jpg"} ;
    private static int _IconSize = 64 ;
    public static string LocalImagesDirectory 
    {
      get
      {
        return _LocalImagesDir;
      }
      set
      {
       _LocalImagesDir = value ;
      }
    }
    public static string MiroriaImagesDirectory
    { 
      get
      {
        return _MiroriaImagesDir ;
      }
      set
      {
       _MiroriaImagesDir = value ;
      }
    }

    
    public static string[] FileFilters
    {
      get 
      { return _FileFilters ; }
    }
    
    public static int IconSize
    {
      get 
      { return _IconSize; }
    }
    
    /// <summary>
    /// MiroriaImagesDirectory must be set before this call, because every image path is joined to
    /// it. A setup file that cannot be opened raises an exception rather than returning false.
    /// </summary>
    public static bool LoadPictogramIcons ( string IconSetupFileName )
    {
      
      if ( !ReadSetupFile ( IconSetupFileName ) )
        return false ; 
      if ( !ParseSetupFile() )
        return false ; 
      if ( !LoadImagesFromFile() )
        return false ;
      return true ; 
    }
    
    private static bool ReadSetupFile ( string SetupFileName )
    {
      string strLine ;
      bool bBuildString = false ;
      string strParameter = "" ;

      _ReadParams.Clear() ;
      using ( StreamReader sr = new StreamReader ( SetupFileName ) )
      {
        while ( ( strLine = sr.ReadLine() ) != null )
        {
          // skip empty lines and comments (comments start with ;)
          if ( strLine.Length == 0  || strLine.StartsWith(";") )
            continue ;
          if ( strLine.StartsWith( PARAM_START ) && strLine.IndexOf( PARAM_END) != -1 )
          {
            strLine = strLine.Trim() ;
            _ReadParams.Add( strLine ) ;
            continue ;
          }
          // allow parameters that span several lines
          if ( bBuildString == true )
          {
            strLine = strLine.Trim() ;
            strParameter += strLine ;
          }
          if ( strLine.StartsWith( PARAM_START ))
          {
            strLine = strLine.Trim() ;
            strParameter += strLine ;
            bBuildString = true ;
          }
          if ( strLine.IndexOf(PARAM_END) != -1 )
          {
            _ReadParams.Add( strParameter ) ;
            strParameter = "" ;
            bBuildString = false ;
          }
        }
      }
      return true ; 
    }
    
    private static bool ParseSetupFile()
    {
      _KnownSensors = new int [ _ReadParams.Count][] ;
      _FileNames = new string [_ReadParams.Count] ;
      _FreeSensor = -1 ;
      foreach( string strLine in _ReadParams )
      {
        if ( !ParseLineFromFile( strLine ) )
          return false ;
      }
      // find position in array of generic pictogram
      int nCount = 0 ;
      // The generic entry is the first one with no ids; when every entry lists ids, entry 0 is
      // used.
      _GenericIndex = 0 ;
      foreach ( int [] arrSensor in _KnownSensors )
      {
        if ( arrSensor == null )
        {
          _GenericIndex = nCount ;
          break ;
        }
        nCount ++ ;
      }
      return true ; 
    }
    /// <summary>
    /// Example "{light.png,201,202}": the file name is the text from index 1 up to the first comma,
    /// "light.png". The ids "201" and "202" follow, and the last piece drops the final character,
    /// the closing brace. The generic entry needs a trailing comma, "{generic.png,}", because a
    /// line with no comma fails.
    /// </summary>
    private static bool ParseLineFromFile ( string Line )
    {
      int nPos = 0 ;
      int nStart = 1 ;
      int nStore = 0 ;
      string Parameter= "" ;
      ArrayList arlIds = new ArrayList();
      // line starts with starts with a curly brace
      // followed by filname
      nPos = Line.IndexOf(COMMA_SEPARATOR) ;
      if ( nPos == -1 )
        return false ;
      Parameter  = Line.Substring( nStart ,nPos - nStart );
      // _FreeSensor is advanced before use, so the first entry goes to index 0.
      _FileNames[ _FreeSensor = _FreeSensor + 1 ] = Parameter ;
      // followed by sensor ids
      nStart = nPos + 1;
      while ( ( nPos = Line.IndexOf( COMMA_SEPARATOR , nStart ) ) != -1 )
      {
        Parameter = Line.Substring( nStart , nPos - nStart) ;
        Parameter.Trim() ;
        arlIds.Add( Parameter) ;
        nStart = nPos + 1 ;
      }
      Parameter = Line.Substring( nStart , (
              Line.Length - 1 - nStart )) ;
      if ( Parameter.Length != 0 )
        arlIds.Add( Parameter) ;
      // No ids leaves this entry's _KnownSensors slot null, which marks it as a generic candidate.
      if ( arlIds.Count == 0 )
        return true ; 
      _KnownSensors [ _FreeSensor] = new int[ arlIds.Count] ;
      foreach ( object Item in arlIds )
      {
        try 
        {
          // A non-numeric id stores 0 and makes the whole load fail.
          _KnownSensors [ _FreeSensor][nStore ++] = Convert.ToInt32( Item) ;
        }
        catch 
        {
          _KnownSensors [ _FreeSensor][nStore ++] = 0 ;
          return false ;
        }
      }
      return true ; 
    }
    /// <summary>
    /// Images load in entry order, so index n matches _FileNames[n]; any file that cannot be opened
    /// returns false.
    /// </summary>
    private static bool LoadImagesFromFile()
    {
      int nPos = 0 ;
      _PictogramImages = new Image [ _FileNames.Length ] ;
      foreach ( string Item in _FileNames )
      {
        try
        {
          _PictogramImages [nPos ++] = Image.FromFile(Path.Combine(_MiroriaImagesDir, Item));
        }
        catch 
        {
          return false ;
        }
      }
      _GenericImage =  _PictogramImages[_GenericIndex] ;
      return true ; 
    }
    /// <summary>
    /// Returns the image of the first entry whose ids contain SensorId, with i counting entries up
    /// to the match. A match returns the stored image itself; no match returns a clone of the
    /// generic image.
    /// </summary>
    public static Image GetSensorImage( int SensorId)
    {
      Image imgPictogram = null ;
      int i=0 ;
      
      bool FoundIt=false ;
      // find the sensor id in known sensors
      foreach ( int [] Item in _KnownSensors)
      {
        if ( Item != null )
        {
        foreach ( int ItemId in Item)
        {
          if ( ItemId == SensorId )
          {
            FoundIt = true ;
            break ;
          }
        }
        if ( FoundIt )
          break ;
        }
        i++;
      }
      
      if ( !FoundIt)
      {
        imgPictogram = ( Image )_GenericImage.Clone() ;
      }
      else
      {
        imgPictogram = _PictogramImages[i];
      }
      return imgPictogram ;
    }

    /// <summary>
    /// Uses the same search as the overload above, but every result is a clone, and ImageFileName
    /// receives the full path of the chosen file.
    /// </summary>
    public static Image GetSensorImage( int SensorId , out string ImageFileName )
    {
      Image imgPictogram = null ;
      ImageFileName = "" ;
      int i=0 ;
      
      bool FoundIt=false ;
      // find the sensor id in known sensors
      foreach ( int [] Item in _KnownSensors)
      {
        if ( Item != null )
        {
        foreach ( int ItemId in Item)
        {
          if ( ItemId == SensorId )
          {
            FoundIt = true ;
            break ;
          }
        }
        if ( FoundIt )
        break ;
        
        }
        i++ ;
      }

      if ( !FoundIt)
      {
        imgPictogram = ( Image )_GenericImage.Clone() ;
        ImageFileName = Path.Combine(_MiroriaImagesDir, _FileNames[_GenericIndex]) ;
        }
      else
      {
        imgPictogram = ( Image )_PictogramImages[i].Clone();
        ImageFileName = Path.Combine(_MiroriaImagesDir, _FileNames[i]) ;
      }
      return imgPictogram ;
    }

    /// <summary>
    /// A missing file gives a clone of the generic image; a file that exists but cannot be loaded
    /// gives the blank 128 by 128 bitmap made first.
    /// </summary>
    public static Image GetSensorImage( string ImageFileName )
    {
      Image imgPictogram = new Bitmap(128,128) ;
      // fall back to the generic pictogram when the file is missing
      if ( !File.Exists( ImageFileName ) )
      {
        imgPictogram = ( Image )_GenericImage.Clone() ;
        return imgPictogram ;
      }
      try
      {
        imgPictogram = Image.FromFile( ImageFileName ) ;
      }
      catch
      {
      }
      return imgPictogram ;
    }

    /// <summary>
    /// Only "Light", "Sound" and "Temperature" map to ids; any other name searches for -1 and,
    /// unless an entry lists -1, gets the generic image.
    /// </summary>
    public static Image GetSensorImageFromName( string SensorName )
    {
      int SensorId = -1 ;
      if ( SensorName == "Light" )
        SensorId = 201 ;
      else if ( SensorName == "Sound" )
        SensorId = 200 ;
      else if ( SensorName == "Temperature" )
        SensorId = 94 ;
      return GetSensorImage( SensorId ) ;
    }

    /// <summary>
    /// Collects .ico, .png and .jpg files from both directories as full paths, sorted together. It
    /// returns false with FileNames null when none are found, and skips a local directory that is
    /// null or missing.
    /// </summary>
    public static bool GetFileListing(out string[] FileNames)
    {
      FileNames = null ;
      ArrayList All = new ArrayList();
      if ( ( LocalImagesDirectory != null ) && (Directory.Exists( LocalImagesDirectory ) ) )
      {
        foreach ( string strFileSpec in FileFilters )
        {
          All.AddRange ( Directory.GetFiles( LocalImagesDirectory, strFileSpec));
        }
      }
      if ( Directory.Exists( MiroriaImagesDirectory ) )
      {
        foreach ( string strFileSpec in FileFilters )
        {
          All.AddRange ( Directory.GetFiles( MiroriaImagesDirectory, strFileSpec));
        }
      }
      if ( All.Count == 0 )
        return false ;
      All.Sort();
      FileNames = All.ToArray( typeof(string)) as string[] ;
      return true;
    }
    private static bool AbortThumbnail()
    {
      return false ;
    }
    
    /// <summary>
    /// The abort callback returns false, so thumbnail creation is never cancelled, and the method
    /// reports true whenever GetThumbnailImage returns.
    /// </summary>
    public static bool CreateThumbnail(Image OriginalImage , int ThumbWidth , int ThumbHeight , out Image Thumbnail )
    {
      Thumbnail = null ;
      Image.GetThumbnailImageAbort thumbAbort;
      thumbAbort = new Image.GetThumbnailImageAbort(AbortThumbnail);
      Thumbnail = OriginalImage.GetThumbnailImage( ThumbWidth , ThumbHeight , thumbAbort , IntPtr.Zero);
      return true ; 
    }
  }
}
