/*
 * Names the configuration settings, each tagged with a Description attribute whose text matches
 * the member name.
 */
using System;
using System.ComponentModel;

namespace v20_calvero
{
    public enum ConfigKeys
    {
        [Description("LogEnabled")]
        LogEnabled,

        [Description("LogSubFolder")]
        LogSubFolder,

        [Description("LogFileName")]
        LogFileName,

        [Description("TLSEnabled")]
        TLSEnabled,

        [Description("DecryptTokenEnabled")]
        DecryptTokenEnabled,

        [Description("Environment")]
        Environment
    }
}
