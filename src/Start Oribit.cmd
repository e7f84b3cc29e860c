@echo off
rem Runs Oribit's local server in this console, so that its startup message stays readable.
cd /d "%~dp0"
node server.mjs
pause
