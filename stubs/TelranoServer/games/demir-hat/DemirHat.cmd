@echo off
rem Telrano stand-in: gercek oyun burada yok. Bu dosya launcher'in oyunu nasil baslattigini yazar.
echo %date% %time% %* >> "%~dp0launch.log"
echo TELRANO_API=%TELRANO_API% TELRANO_TOKEN=%TELRANO_TOKEN% >> "%~dp0launch.log"
