@echo off
rem Compiles the program's assemblies in the folder %1 (and what they reference) into native images.
set ngen=%WINDIR%\Microsoft.NET\Framework\v4.0.30319\ngen.exe
if exist "%WINDIR%\Microsoft.NET\Framework64\v4.0.30319\ngen.exe" set ngen=%WINDIR%\Microsoft.NET\Framework64\v4.0.30319\ngen.exe
"%ngen%" install "%~1\Ralvovel.exe"
"%ngen%" install "%~1\DaldaTec.exe"
