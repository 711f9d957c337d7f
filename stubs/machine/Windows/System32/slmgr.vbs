' Stand-in for the Windows Software Licensing Management Tool script; the stand-in cscript.exe answers for it.
