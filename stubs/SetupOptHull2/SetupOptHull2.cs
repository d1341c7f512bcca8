// Plain stand-in for the OptHull2 Inno Setup installer: it carries the installer's version
// resource (set in SetupOptHull2.csproj), takes the updater's setup arguments and exits 0.
static class SetupOptHull2
{
    static int Main(string[] args)
    {
        return 0;
    }
}
