using System.Collections.Generic;
using Ixvera.IFace.Accountsettings;
using Ixvera.Proglibs.Dus;
using Persist = Ixvera.ctlrsvc.Persist;

namespace Ixvera.Ctlrsvc.AA.Accounting {
  /// <summary>
  /// Generates the different types of accounting records supported by our
  /// devices from generic accounting information.
  /// </summary>
  internal sealed class AccountingRecord {
    /// <summary>
    /// The fields and the values that form the accounting record as it will
    /// be saved, it includes the header and the actual value in the same
    /// object.
    /// </summary>
    public struct AccField {
      /// <summary>
      /// In case of the classic header type the headers are prefixed with the
      /// job id, so no external source will have any knowledge about it.
      /// For the extended type, there it is a single accounting file that
      /// contains headers, so the headers can't have the job id as their
      /// prefix.
      /// </summary>
      public string headerName;
      /// <summary>
      /// The value of the given field from the accounting record
      /// </summary>
      public string fieldValue;
    }

    /// <summary>
    /// For accessing the configuration settings
    /// </summary>
    private readonly AccountingPersistClient mSettings;
    /// <summary>
    /// The record that was originally requested to be saved
    /// </summary>
    private readonly AccountingStruct mAccountRec;
    /// <summary>
    /// The maximum number of media that is logged in the record. Even if
    /// more media is involved in the job, only this much will be logged.
    /// </summary>
    private const int mNumberOfLoggedMedia = 16;
    /// <summary>
    /// In certain cases a contents of an accounting field must be hidden
    /// </summary>
    private const string mHiddenContents = "***";
    /// <summary>
    /// field values separator as configured in the settings
    /// </summary>
    private readonly string mSeparator;

    /// <summary>
    /// All the accounting record fields and values organized as they will be
    /// saved if they don't contained hidden data
    /// </summary>
    public List<AccField> AccFields;

    /// <summary>
    /// Construct the record according to the given parameters
    /// </summary>
    /// <param name="settingsClient">Used to get the configuration settings</param>
    /// <param name="accountRec">The accounting data received from the device logic</param>
    /// <param name="separator">The separator to use between the values</param>
    internal AccountingRecord( AccountingPersistClient settingsClient, AccountingStruct accountRec, string separator ) {
      // Every field helper and the header format read mSettings, so a record cannot be built
      // without it.
      Dus.Assert( settingsClient != null, "failed, settingsClient not initialized!",
        Dus.SDSCat.CTLRSVC );
      mSettings = settingsClient;
      mAccountRec = accountRec;
      mSeparator = separator;
      // The fields are built once, here, from the settings in effect at this moment. Later changes
      // to the settings do not alter this record.
      InitAccountFields();
      Dus.Trace2( "Created AccountingRecord" );
    }
    
    /// <summary>
    /// Make <see cref="AccFields"/> match the requested format, by keeping
    /// added or removing not used values.
    /// </summary>
    private void InitAccountFields() {
      // The format is read once, so both classic layouts are decided by this single value,
      // including the CLASSIC_PLUS check further down.
      var headerFormat = mSettings.AccountingHeaderFormat;
      AccFields = new List<AccField>();
      switch ( headerFormat ) {
        case Persist.Types.RemAccHeaderFormatEnum.CLASSIC:
        case Persist.Types.RemAccHeaderFormatEnum.CLASSIC_PLUS:
          // Field order is the column order of the saved record, so adding, removing or reordering
          // entries here changes the layout that readers of the log expect.
          AccFields.Add( new AccField {
            headerName = "documentid",
            fieldValue = mAccountRec.DocumentId.Truncate(255) } );
          // JobId is copied as is, without truncation or separator escaping.
          AccFields.Add( new AccField {
            headerName = "jobid",
            fieldValue = mAccountRec.JobId } );
          AccFields.Add( new AccField {
            headerName = "jobtype",
            fieldValue = GetJobType( mAccountRec.JobType ) } );
          AccFields.Add( new AccField {
            headerName = "startdate",
            fieldValue = GetDate( mAccountRec.StartTime ) } );
          AccFields.Add( new AccField {
            headerName = "starttime",
            fieldValue = GetTime( mAccountRec.StartTime ) } );
          AccFields.Add( new AccField {
            headerName = "activetime",
            fieldValue = GetTimeSpan( mAccountRec.ActiveTimeSeconds ) } );
          AccFields.Add( new AccField {
            headerName = "idletime",
            fieldValue = GetTimeSpan( mAccountRec.IdleTimeSeconds ) } );
          AccFields.Add( new AccField {
            headerName = "readydate",
            fieldValue = GetDate( mAccountRec.ReadyTime ) } );
          AccFields.Add( new AccField {
            headerName = "readytime",
            fieldValue = GetTime( mAccountRec.ReadyTime ) } );
          AccFields.Add( new AccField {
            headerName = "result",
            fieldValue = GetResult( mAccountRec.Result ) } );
          AccFields.Add( new AccField {
            headerName = "username",
            fieldValue = GetUserName( mAccountRec.UserName ) } );
          AccFields.Add( new AccField {
            headerName = "jobname",
            fieldValue = GetJobName( mAccountRec.JobName ) } );
          // Free-text values go through EscapeAndTruncate with the configured separator, so a
          // separator inside the text cannot split the value into extra columns. Each field has
          // its own length cap, here 40.
          AccFields.Add( new AccField {
            headerName = "costcentre",
            fieldValue = mAccountRec.CostCentre.EscapeAndTruncate(
              mSeparator, 40 ) } );
          AccFields.Add( new AccField {
            headerName = "custom",
            fieldValue = mAccountRec.Custom.EscapeAndTruncate( mSeparator,
              255 ) } );
          AccFields.Add( new AccField {
            headerName = "accountid",
            fieldValue = mAccountRec.AccountId.EscapeAndTruncate( mSeparator,
              40 ) } );
          AccFields.Add( new AccField {
            headerName = "jobaddressee",
            fieldValue = mAccountRec.JobAddressee.EscapeAndTruncate(
              mSeparator, 255 ) } );
          AccFields.Add( new AccField {
            headerName = "nofscana4",
            fieldValue = mAccountRec.NofScanA4.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofscana3",
            fieldValue = mAccountRec.NofScanA3.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofsinglestaples",
            fieldValue = mAccountRec.NofSingleStaples.ToString().TruncateNum()
          } );
          AccFields.Add( new AccField {
            headerName = "nofdoublestaples",
            fieldValue = mAccountRec.NofDoubleStaples.ToString().TruncateNum()
          } );
          AccFields.Add( new AccField {
            headerName = "noffinishedsets",
            fieldValue = mAccountRec.NofFinishedSets.ToString().TruncateNum()
          } );
          AccFields.Add( new AccField {
            headerName = "outputdestination",
            fieldValue = mAccountRec.OutputDestination.EscapeAndTruncate(
              mSeparator, 40 ) } );
          AccFields.Add( new AccField {
            headerName = "nofprinteda4bw",
            fieldValue = mAccountRec.NofPrintedA4Bw.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofprinteda4c",
            fieldValue = mAccountRec.NofPrintedA4C.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofprinteda3bw",
            fieldValue = mAccountRec.NofPrintedA3Bw.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofprinteda3c",
            fieldValue = mAccountRec.NofPrintedA3C.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "tonerblack",
            fieldValue = mAccountRec.TonerBlackMg.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "tonercolor",
            fieldValue = mAccountRec.TonerColorMg.ToString().TruncateNum() } );
          //For the next keep in there are max 16 media. The "constant" is in
          //the code above, the config is in the device type
          //(Persist.Types.len), also
          //Persist.AccountingPersist.mLen is the same const
          for ( int i = 0; i < mNumberOfLoggedMedia; ++i ) {
            // Every one of the 16 slots is always emitted, even past the end of Media, so the
            // classic layouts have a fixed column count whatever the job used. Missing media give
            // empty values, and media beyond the sixteenth are dropped. Changing
            // mNumberOfLoggedMedia changes the number of columns.
            AccFields.Add( new AccField {
              headerName = string.Format( "nofsimplex{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].NofSimplex.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = string.Format( "nofduplex{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].NofDuplex.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = string.Format( "mediaformat{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].Format.EscapeAndTruncate( mSeparator,
                    255 ) } );
            AccFields.Add( new AccField {
              headerName = string.Format( "mediatype{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].Type.EscapeAndTruncate( mSeparator,
                    40 ) } );
            AccFields.Add( new AccField {
              headerName = string.Format( "mediaweight{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].Weight.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = string.Format( "mediacolor{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].Color.EscapeAndTruncate( mSeparator,
                    40 ) } );
            AccFields.Add( new AccField {
              headerName = string.Format( "medianame{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].Name.EscapeAndTruncate( mSeparator,
                    40 ) } );
            AccFields.Add( new AccField {
              headerName = string.Format( "cyclelength{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].CycleLength.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = string.Format( "isinsert{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  GetBool( mAccountRec.Media[ i ].IsInsert ) } );
            AccFields.Add( new AccField {
              headerName = string.Format( "istab{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  GetBool( mAccountRec.Media[ i ].IsTab ) } );
            AccFields.Add( new AccField {
              headerName = string.Format( "punchcount{0}", i + 1 ), fieldValue =
                mAccountRec.Media.Count <= i ? string.Empty :
                  mAccountRec.Media[ i ].PunchCount.ToString().TruncateNum() } );
          }
          AccFields.Add( new AccField {
            headerName = "nofpunches",
            fieldValue = mAccountRec.NofPunches.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofcreases",
            fieldValue = mAccountRec.NofCreases.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "noffolds",
            fieldValue = mAccountRec.NofFolds.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofbooklets",
            fieldValue = mAccountRec.NofBooklets.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofbinds",
            fieldValue = mAccountRec.NofBinds.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "operatorname",
            fieldValue = mAccountRec.OperatorName.EscapeAndTruncate( mSeparator,
              1024 ) } );
          AccFields.Add( new AccField {
            headerName = "nofprintedXLbw",
            fieldValue = mAccountRec.NofPrintedXlBw.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "nofprintedXLc",
            fieldValue = mAccountRec.NofPrintedXlC.ToString().TruncateNum() } );
          // The CLASSIC_PLUS columns go after all the CLASSIC ones, so a CLASSIC_PLUS record is a
          // CLASSIC record with extra trailing fields. Inserting these earlier would shift the
          // column positions of the shared fields.
          if ( headerFormat == Persist.Types.RemAccHeaderFormatEnum.CLASSIC_PLUS ) {
            AccFields.Add( new AccField {
              headerName = "surfaceareablack",
              fieldValue = GetTwoDecimals( mAccountRec.SurfaceAreaBlack ) } );
            AccFields.Add( new AccField {
              headerName = "surfaceareacolor",
              fieldValue = GetTwoDecimals( mAccountRec.SurfaceAreaColor ) } );
            AccFields.Add( new AccField {
              headerName = "pagelengthblack",
              fieldValue = GetTwoDecimals( mAccountRec.PageLengthBlack ) } );
            AccFields.Add( new AccField {
              headerName = "pagelengthcolor",
              fieldValue = GetTwoDecimals( mAccountRec.PageLengthColor ) } );
            AccFields.Add( new AccField {
              headerName = "inkblack",
              fieldValue = mAccountRec.InkBlack.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "inkcolorcyan",
              fieldValue = mAccountRec.InkColorCyan.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "inkcolormagenta",
              fieldValue = mAccountRec.InkColorMagenta.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "inkcoloryellow",
              fieldValue = mAccountRec.InkColorYellow.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "inkcolorblack",
              fieldValue = mAccountRec.InkColorBlack.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "colorgrip",
              fieldValue = mAccountRec.ColorGrip.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "nofprinteda4micr",
              fieldValue = mAccountRec.NofPrintedA4Micr.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "nofprinteda3micr",
              fieldValue = mAccountRec.NofPrintedA3Micr.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "nofprintedXLmicr",
              fieldValue = mAccountRec.NofPrintedXlMicr.ToString().TruncateNum() } );
            AccFields.Add( new AccField {
              headerName = "inkmicr",
              fieldValue = mAccountRec.InkMicr.ToString().TruncateNum() } );
          }
          break;
        case Persist.Types.RemAccHeaderFormatEnum.EXTENDED:
          // The extended layout uses its own field set and order, and runs documentid through the
          // separator escaping, unlike the classic layouts, which only truncate it.
          AccFields.Add( new AccField {
            headerName = "documentid",
            fieldValue = mAccountRec.DocumentId.EscapeAndTruncate( mSeparator,
              255 ) } );
          AccFields.Add( new AccField {
            headerName = "jobid",
            fieldValue = mAccountRec.JobId } );
          AccFields.Add( new AccField {
            headerName = "jobtype",
            fieldValue = GetJobType( mAccountRec.JobType ) } );
          AccFields.Add( new AccField {
            headerName = "jobname",
            fieldValue = GetJobName( mAccountRec.JobName ) } );
          AccFields.Add( new AccField {
            headerName = "printmode",
            fieldValue = mAccountRec.PrintMode.EscapeAndTruncate( mSeparator,
              255 ) } );
          AccFields.Add( new AccField {
            headerName = "startdate",
            fieldValue = GetDate( mAccountRec.StartTime ) } );
          AccFields.Add( new AccField {
            headerName = "starttime",
            fieldValue = GetTime( mAccountRec.StartTime ) } );
          AccFields.Add( new AccField {
            headerName = "activetime",
            fieldValue = GetTimeSpan( mAccountRec.ActiveTimeSeconds ) } );
          AccFields.Add( new AccField {
            headerName = "idletime",
            fieldValue = GetTimeSpan( mAccountRec.IdleTimeSeconds ) } );
          AccFields.Add( new AccField {
            headerName = "readydate",
            fieldValue = GetDate( mAccountRec.ReadyTime ) } );
          AccFields.Add( new AccField {
            headerName = "readytime",
            fieldValue = GetTime( mAccountRec.ReadyTime ) } );
          AccFields.Add( new AccField {
            headerName = "accountid",
            fieldValue = mAccountRec.AccountId.EscapeAndTruncate( mSeparator,
              40 ) } );
          AccFields.Add( new AccField {
            headerName = "noffinishedsets",
            fieldValue = mAccountRec.NofFinishedSets.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "result",
            fieldValue = GetResult( mAccountRec.Result ) } );
          AccFields.Add( new AccField {
            headerName = "receptiondate",
            fieldValue = GetDate( mAccountRec.ReceptionTime ) } );
          AccFields.Add( new AccField {
            headerName = "receptiontime",
            fieldValue = GetTime( mAccountRec.ReceptionTime ) } );
          AccFields.Add( new AccField {
            headerName = "operatornote",
            fieldValue = mAccountRec.OperatorNote.EscapeAndTruncate( mSeparator, 255 ) } );
          AccFields.Add( new AccField {
            headerName = "copiesrequested",
            fieldValue = mAccountRec.NofCopiesRequested.ToString().TruncateNum() } );
          // The extended layout records only the first media entry; any further media in the job
          // are not logged. With no media at all, the four media fields are empty.
          AccFields.Add( new AccField {
            headerName = "mediatypeid",
            fieldValue = mAccountRec.Media.Count == 0 ? string.Empty :
              mAccountRec.Media[ 0 ].TypeId.EscapeAndTruncate( mSeparator, 255 ) } );
          AccFields.Add( new AccField {
            headerName = "mediatype",
            fieldValue = mAccountRec.Media.Count == 0 ? string.Empty :
              mAccountRec.Media[ 0 ].Type.EscapeAndTruncate( mSeparator, 255 ) } );
          AccFields.Add( new AccField {
            headerName = "mediawidth",
            fieldValue = mAccountRec.Media.Count == 0 ? string.Empty :
              mAccountRec.Media[ 0 ].Width.ToString().TruncateNum() } );
          // The medialengthused column takes its value from the media Height.
          AccFields.Add( new AccField {
            headerName = "medialengthused",
            fieldValue = mAccountRec.Media.Count == 0 ? string.Empty :
              mAccountRec.Media[ 0 ].Height.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "printedarea",
            fieldValue = mAccountRec.PrintedArea.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "inkcolorcyan",
            fieldValue = mAccountRec.InkColorCyan.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "inkcolormagenta",
            fieldValue = mAccountRec.InkColorMagenta.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "inkcoloryellow",
            fieldValue = mAccountRec.InkColorYellow.ToString().TruncateNum() } );
          AccFields.Add( new AccField {
            headerName = "inkcolorblack",
            fieldValue = mAccountRec.InkColorBlack.ToString().TruncateNum() } );
          break;
        // Any header format other than the three handled here is reported through Dus.Fatal, and
        // AccFields is left as an empty list.
        default:
          Dus.Fatal( string.Format( "Unsupported accounting header requested {0}",
            headerFormat ) );
          break;
      }
    }

    /// <summary>
    /// Convert the device recognized symbols into a readable value
    /// </summary>
    /// <param name="jobType">The device job type</param>
    /// <returns>The corresponding job type according to Account Manager's
    /// list of supported jobs</returns>
    private string GetJobType( JobTypes? jobType ) {
      if ( jobType.HasValue ) {
        // These codes are the job type values the record consumer recognises, so they must not be
        // renamed. A value that is missing or UNSPECIFIED becomes an empty string.
        switch ( jobType.Value ) {
          case JobTypes.UNSPECIFIED:
            return string.Empty;
          case JobTypes.PRINT:
            return "IP"; //Account Manager uses IP for print
          case JobTypes.BROCHURE:
            return "AP"; //Account Manager uses AP for brochure jobs
          case JobTypes.SYSTEM:
            return "SYSTEM";
          case JobTypes.COPY:
            return "COPY";
          case JobTypes.SCAN:
            return "SCAN";
          case JobTypes.SCAN2MBX:
            return "SCAN2MBX";
          case JobTypes.MBXCOPY:
            return "MBXCOPY";
        }
        // This is reached only by an enum value with no case above, which is reported through
        // Dus.Fatal. If execution continues, the field is written empty.
        Dus.Fatal( $"Unsupported JobType requested {jobType}" );
        return string.Empty;
      }
      return string.Empty;
    }
    /// <summary>
    /// Formats the given date to ISO 8601 standard
    /// </summary>
    /// <param name="dateTime">The date and time</param>
    /// <returns>Formatted dates as defined in ISO 8601 standard</returns>
    private string GetDate( DateTime dateTime ) {
      // An all-zero year, month and day is treated as "no date" and gives an empty field instead
      // of "0-00-00".
      if ( dateTime == null ||
        ( dateTime.Year == 0 && dateTime.Month == 0 && dateTime.Day == 0 ) ) {
        return string.Empty;
      }
      string year = dateTime.Year.ToString().Truncate( 4 );
      string month = dateTime.Month.ToString( "D2" ).Truncate( 2 );
      string day = dateTime.Day.ToString( "D2" ).Truncate( 2 );
      // Example: year 2023, month 7, day 4 gives "2023-07-04", because month and day are padded to
      // two digits.
      return string.Format( $"{year}-{month}-{day}" );
    }
    /// <summary>
    /// Formats the given time to ISO 8601 standard
    /// </summary>
    /// <param name="dateTime">The date and tine</param>
    /// <returns>Formatted time as defined in ISO 8601 standard</returns>
    private string GetTime( DateTime dateTime ) {
      // Exactly 00:00:00 is treated as "no time" and gives an empty field, so a genuine midnight
      // timestamp is also written empty.
      if ( dateTime == null ||
        ( dateTime.Hours == 0 && dateTime.Minutes == 0 && dateTime.Seconds == 0 ) ) {
        return string.Empty;
      }
      string hours = dateTime.Hours.ToString( "D2" ).Truncate( 2 );
      string minutes = dateTime.Minutes.ToString( "D2" ).Truncate( 2 );
      string seconds = dateTime.Seconds.ToString( "D2" ).Truncate( 2 );
      return string.Format( $"{hours}:{minutes}:{seconds}" );
    }
    /// <summary>
    /// Formats the given time span to ISO 8601 standard
    /// </summary>
    /// <param name="timeSeconds">The value in seconds</param>
    /// <returns>Formatted time span as defined in ISO 8601 standard</returns>
    private string GetTimeSpan( int? timeSeconds ) {
      if ( !timeSeconds.HasValue ) {
        return string.Empty;
      }
      // Hours come from TotalHours, so spans of a day or more are not wrapped into days. Example:
      // 90061 seconds gives "25:01:01". Minutes and seconds are padded to two digits, while hours
      // are not padded.
      var timeSpan = System.TimeSpan.FromSeconds( timeSeconds.Value );
      string hours = System.Math.Floor( timeSpan.TotalHours ).ToString()
        .TruncateNum();
      string minutes = timeSpan.Minutes.ToString( "D2" ).Truncate( 2 );
      string seconds = timeSpan.Seconds.ToString( "D2" ).Truncate( 2 );
      return string.Format( "{0}:{1}:{2}", hours, minutes, seconds );
    }
    /// <summary>
    /// Item 38 in documentation.
    /// Result of the accounting job
    /// </summary>
    /// <param name="result">The code used by the specific device</param>
    /// <returns>The detected result using out values</returns>
    private string GetResult( ResultTypes? result ) {
      if ( result.HasValue ) {
        // These are the short result codes written to the record. A value that is missing or NA
        // gives an empty field.
        switch ( result.Value ) {
          case ResultTypes.NA:
            return string.Empty;
          case ResultTypes.PROCESSED:
            return "Done";
          case ResultTypes.ABORT:
            return "Abrt";
          case ResultTypes.STOPPED:
            return "Stop";
          case ResultTypes.DELETED:
            return "Deleted";
        }
        // This is reached only by a result value with no case above, which is reported through
        // Dus.Fatal.
        Dus.Fatal( $"Unsupported Result requested {result}" );
        return string.Empty;
      }
      return string.Empty;
    }
    /// <summary>
    /// Item 31 in documentation.
    /// </summary>
    /// <param name="jobName">Name of the job.</param>
    /// <returns>The name string or an empty string</returns>
    private string GetJobName( string jobName ) {
      // When job name suppression is configured, the fixed "***" replaces the name in every
      // layout, so the real name never reaches the record.
      if ( mSettings.GetAccountingSuppressJobName() ) {
        return mHiddenContents;
      }
      return jobName.EscapeAndTruncate( mSeparator, 255 );
    }
    /// <summary>
    /// Item 33 in documentation.
    /// The user name to log
    /// </summary>
    /// <param name="userName">Name of the user.</param>
    /// <returns>The user name string or an empty string</returns>
    private string GetUserName( string userName ) {
      // When user name suppression is configured, the fixed "***" replaces the name. Only the
      // classic layouts include this field.
      if ( mSettings.GetAccountingSuppressUserName() ) {
        return mHiddenContents;
      }
      return userName.EscapeAndTruncate( mSeparator, 1024 );
    }
    /// <summary>
    /// Converts a boolean value into n = no or y = yes
    /// </summary>
    /// <param name="boolean">the boolean to convert</param>
    /// <returns>Empty string for the invalid values,
    /// "n" for no and "y" for yes</returns>
    private string GetBool( bool? boolean ) {
      // A missing value gives an empty field, so an unknown flag can be told apart from "n".
      if ( !boolean.HasValue ) {
        return string.Empty;
      } else if ( boolean == false ) {
        return "n";
      } else {
        return "y";
      }
    }
    /// <summary>
    /// Converts the given input value in the range 0-9999 into a float wih
    /// 2 decimal places string
    /// </summary>
    /// <remarks>
    /// The input doesn't allow invalid values and only tests them for
    /// assert in debug mode
    /// </remarks>
    /// <param name="value">value in the range 0-9999 or empty string</param>
    /// <returns>The float with 2 decimal places as string</returns>
    private string GetTwoDecimals( int? value ) {
      if ( !value.HasValue ) {
        return string.Empty;
      }
      // The stored value is in hundredths. Example: 1234 gives "12.34" and 5 gives "0.05". The
      // output uses the current culture's decimal separator.
      return ( ( double )value.Value / 100 ).ToString( "F2" );
    }
  }
}
