@echo off
rem dotnetfx20-install.cmd: run inside the booted WinPE. Imports dotnetfx20.reg, points the
rem .NET Framework 2.0 at the image's %SystemRoot%\Microsoft.NET\Framework\, then runs
rem dotnetfx20-msg.exe, which only runs when both steps worked.
reg import "%~dp0dotnetfx20.reg" || exit /b 1
reg add "HKLM\SOFTWARE\Microsoft\.NETFramework" /v InstallRoot /t REG_SZ /d "%SystemRoot%\Microsoft.NET\Framework\\" /f || exit /b 1
"%~dp0dotnetfx20-msg.exe"
