/*
 * Plain holder of reader settings; defaults are null power array, M 0, session 0, Q -2, antenna
 * check -1.
 */
using ModuleLibrary;
using System.IO.Ports;

namespace LanmeBex
{
    class lastM5eSetting
{
    public AntPower[] lastPowerSet = null;
    public int lastMval = 0;
    public Gen2.Session session = Gen2.Session.Session0;
    public int lastQval = -2;
    public int isCheckAntConnection = -1;
}
}
