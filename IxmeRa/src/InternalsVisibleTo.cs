using System.Runtime.CompilerServices;

// The example builds the standard report nodes with DxConfigurationReportUpdater; the tests check
// the report workers' internal rules.
[assembly: InternalsVisibleTo("Example")]
[assembly: InternalsVisibleTo("Tests")]
