@echo off
rem Stand-in for the client installer, served by the replacement backend in stubs/Backend.
rem It installs nothing: it only shows that the update was downloaded and started.
echo This file stands for the QuasaVia installer: nothing is installed.
pause
