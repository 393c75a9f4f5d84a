using prineTia.Framework;


namespace prineTia.Translator.LabPro
{   
}
