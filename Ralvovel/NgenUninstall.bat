@echo off
rem Removes the native images of the program's assemblies in the folder %1.
set ngen=%WINDIR%\Microsoft.NET\Framework\v4.0.30319\ngen.exe
if exist "%WINDIR%\Microsoft.NET\Framework64\v4.0.30319\ngen.exe" set ngen=%WINDIR%\Microsoft.NET\Framework64\v4.0.30319\ngen.exe
"%ngen%" uninstall "%~1\Ralvovel.exe"
"%ngen%" uninstall "%~1\DaldaTec.exe"
