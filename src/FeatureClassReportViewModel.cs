/*
 * Builds a plain-text report on one table or feature class and exposes it for binding through
 * ReportText. The constructor starts GetReport on a thread-pool task, so ReportText stays null
 * until that task assigns it. The report lists table metadata, then feature counts, then extent,
 * with each count or extent coming from the IDatabase that DbFactory creates from the connection
 * file. OkCommand only raises CloseWindow, which leaves the actual closing to whoever subscribes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldanix.GISquirrel.Pro.Db;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using System.Text;
using System.Collections.Generic;

namespace Seldanix.GISquirrel.Pro
{
  internal class FeatureClassReportViewModel: ViewModelBase
  {
    public delegate void CloseWindowEventHandler();
    /// <summary>
    /// Raised by OkCommand through a null-conditional call, so having no subscriber is harmless.
    /// </summary>
    public event CloseWindowEventHandler CloseWindow;

    private ConnectionFile _connectionFile = null;
    private GISquirrelTableInfo _tableInfo = null;
    private string _displayName = Db.Properties.Resources.WindowTitleFeatureClassReport;
    private string _reportText = null;

    public FeatureClassReportViewModel( ConnectionFile connectionFile, GISquirrelTableInfo tableInfo )
    {
      _connectionFile = connectionFile;
      _tableInfo = tableInfo;
      // The task is kept in _initialization, and its result reaches the view only through the
      // ReportText setter.
      _initialization = Task.Run( () => ReportText = GetReport() );
    }

    #region Commands
    public ICommand OkCommand
    {
      // Each read of the property returns a new RelayCommand instance.
      get => new RelayCommand( ( object param ) =>
      {
        CloseWindow?.Invoke();
      } );
    }
    #endregion

    #region Properties
    public string ReportText
    {
      get => _reportText;
      // The setter is private, so only GetReport writes the text, and SetProperty handles the
      // change notification.
      private set => SetProperty( ref _reportText, value );
    }
    #endregion

    private string GetReport()
    {
      // The wait cursor is shown before any work starts, and the outer finally restores it on
      // every exit, including the early returns below.
      ShowWaitCursor();
      StringBuilder report = new StringBuilder( Db.Properties.Resources.FeatureClassReportDefintion ).AppendLine();
      try
      {
        // Each early exit appends a blank line and a message after the definition header, then
        // returns.
        if( _tableInfo is null )
        {
          report.AppendLine().AppendLine( Db.Properties.Resources.FeatureClassReportNoFeatureClass );
          return report.ToString();
        }

        if( _connectionFile is null )
        {
          report.AppendLine().AppendLine( Db.Properties.Resources.FeatureClassReportNoDatabase );
          return report.ToString();
        }

        // This call sits outside the inner try, so an exception from CreateDb is not written into
        // the report and instead faults the task.
        IDatabase db = DbFactory.CreateDb( _connectionFile );
        if( db is null )
        {
          report.AppendLine().AppendLine( Db.Properties.Resources.FeatureClassReportNoDatabaseConnection );
          return report.ToString();
        }

        try
        {
          string sr = Db.Properties.Resources.Unknown;
          // An Srid of zero or below skips the lookup, and so does a null spatial reference,
          // leaving the text "Unknown".
          if( _tableInfo.Srid > 0 )
          {
            var spatialReference = SpatialReferenceBuilder.CreateSpatialReference( _tableInfo.Srid );
            if( spatialReference is object )
            {
              sr = spatialReference.Name;
            }
          }

          report.AppendLine( $"\t{Db.Properties.Resources.FeatureClassReportName}: {_tableInfo.Name}" );
          // If the table has no catalog of its own, the database named in the connection file is
          // shown instead.
          report.AppendLine( $"\t{Db.Properties.Resources.FeatureClassReportDatabase}: {( string.IsNullOrEmpty( _tableInfo.DataSourceCatalog ) ? _connectionFile.Database : _tableInfo.DataSourceCatalog )}" );
          report.AppendLine( $"\t{Db.Properties.Resources.DataSourceSchema}: {_tableInfo.DataSourceSchema}" );
          report.AppendLine( $"\t{Db.Properties.Resources.DataSource}: {_tableInfo.DataSource}" );
          report.AppendLine( $"\t{Db.Properties.Resources.DataSourceType}: {_tableInfo.DataSourceType}" );
          report.AppendLine( $"\t{Db.Properties.Resources.EditingGroup}: {_tableInfo.EditingGroup}" );
          report.AppendLine( $"\t{Db.Properties.Resources.GeometryColumn}: {_tableInfo.GeometryColumn}" );
          report.AppendLine( $"\t{Db.Properties.Resources.IdColumn}: {_tableInfo.IdColumn}" );
          report.AppendLine( $"\t{Db.Properties.Resources.GeometryType}: {_tableInfo.GeometryType}" );
          report.AppendLine( $"\t{Db.Properties.Resources.SpatialReference}: {sr}" );
          var fccByGeometryType = db.FeatureCountByGeometryType( _tableInfo );
          // A null dictionary counts as 0 features, which prints "0" and skips every section
          // guarded below.
          int numFeatures = fccByGeometryType is null ? 0 : fccByGeometryType.Sum( kv => kv.Value );
          var extent = db.Extent( _tableInfo );
          report.AppendLine().AppendLine( Db.Properties.Resources.FeatureClassReportNumFeatures );
          report.Append( $"\t{Db.Properties.Resources.FeatureClassReportNumFeaturesTotal}: " );
          // A total that sums to -1 prints the error text instead of a number.
          if( numFeatures != -1 )
          {
            report.AppendLine( numFeatures.ToString() );
          }
          else
          {
            report.AppendLine( Db.Properties.Resources.FeatureClassReportNumFeaturesError );
          }
          // Per-type counts, per-SRID counts and extent are written only when there is at least
          // one feature.
          if( numFeatures > 0 )
          {
            report.AppendLine( $"\t{Db.Properties.Resources.FeatureClassReportNumFeaturesByGeomType}" );
            report.Append( fccByGeometryType.Aggregate( new StringBuilder(), ( StringBuilder sb, KeyValuePair<GeometryType, int> kv ) =>
            {
              return sb.AppendLine( $"\t\t{kv.Key.GeometryTypeToLocalizedString()}: {kv.Value}" );
            } ).ToString() );
            var fccBySrid = db.FeatureCountBySrid( _tableInfo );
            report.AppendLine( $"\t{Db.Properties.Resources.FeatureClassReportNumFeaturesBySrid}" );
            // The aggregate is seeded with report itself, so each SRID line is appended straight
            // to it, and the returned builder is not needed.
            fccBySrid.Aggregate( report, ( StringBuilder sb, KeyValuePair<int, int> kv ) =>
            {
              return sb.AppendLine( $"\t\t{kv.Key}: {kv.Value}" );
            } );
            report.AppendLine().AppendLine( Db.Properties.Resources.FeatureClassReportExtent );
            // An empty extent prints the error text in place of the four coordinates.
            if( extent.IsEmpty )
            {
              report.Append( Db.Properties.Resources.FeatureClassReportExtentError );
            }
            else
            {
              report.AppendLine( $"\t{Db.Properties.Resources.XMin}: {extent.XMin}" );
              report.AppendLine( $"\t{Db.Properties.Resources.YMin}: {extent.YMin}" );
              report.AppendLine( $"\t{Db.Properties.Resources.XMax}: {extent.XMax}" );
              report.AppendLine( $"\t{Db.Properties.Resources.YMax}: {extent.YMax}" );
            }
          }
        }
        catch( Exception ex )
        {
          // Any failure inside the report body keeps the text written so far and adds the
          // exception message after it.
          report.AppendLine().AppendLine( ex.Message );
        }
      }
      finally
      {
        RestoreCursor();
      }

      return report.ToString();
    }

    public override string DisplayName
    {
      get => _displayName;
      protected set => SetProperty(ref _displayName, value);
    }
    public override string WindowTitle => DisplayName;

    /// <summary>
    /// The report window has no inputs, so there is nothing to validate.
    /// </summary>
    protected override void PerformValidation()
    {
    }
  }
}
