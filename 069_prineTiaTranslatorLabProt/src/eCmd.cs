namespace prineTia.Translator.LabProt {

}
